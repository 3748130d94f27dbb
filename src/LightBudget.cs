using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace TrueFinalAscent
{
    // Plans the light bake: estimates the video memory the compute bake needs, splits it
    // into chunks where it would not fit, and remembers crashes and proven levels on disk
    // so that the next start is more careful after a crash.
    internal static class FinalAscentLightBudget
    {
        private const string Tag = "[FinalAscent]";

        // Video memory per unique mesh triangle and per vertex.
        private const long BvhPerTriangle = 64;
        private const long ScratchPerTriangle = 20;
        private const long PositionPerVertex = 12;
        /// <summary>
        /// With 8192 MB reported, one chunk is allowed 2703 MB.
        /// </summary>
        private const float Share = 0.33f;             // of the video memory the card reports
        private const long MostPerBuffer = 1500;       // MB, the limit the compute batch hits per buffer
        private const int MostChunks = 32;
        private const int CarefulHardwareChunks = 4;

        internal const int FewestRays = 16;
        internal const int CarefulRays = 64;
        private const string Breadcrumb = "lightbake.compute.attempt";
        private const string HardwareBreadcrumb = "lightbake.hardware.attempt";
        private const string ProvenFile = "lightbake.compute.works";
        private const string ProvenHardwareFile = "lightbake.hardware.works";
        private const int RelaxAfter = 3;
        private const int RelaxDoublings = 3;

        /// <summary>
        /// 512 MB, which is 536870912 bytes. FitSpacing and FitTotal divide by the same number
        /// written out.
        /// </summary>
        internal const long MostMapBytes = 512L << 20;
        internal const float MostSpacing = 10f;
        private const uint MostCells = 2040u;

        // The coarser spacing is rounded up to this step.
        private const float SpacingStep = 0.5f;

        // A coarser grid changes the bounds too, so the fit may have to come back.
        internal const int FitRounds = 3;

        private static bool _armed;
        private static bool _crumbHardware;

        internal static void Install()
        {
            // Removing the handler first keeps repeated Install calls from subscribing OnQuit
            // twice.
            Application.quitting -= OnQuit;
            Application.quitting += OnQuit;
        }

        // A clean exit is not a crash: the breadcrumb of an armed bake is removed.
        private static void OnQuit()
        {
            if (_armed)
            {
                Disarm();
            }
        }

        /// <summary>
        /// A store path that cannot be resolved becomes null. Every caller treats null as "no
        /// file".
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

        private static string Crumb(bool hardware) => Where(hardware ? HardwareBreadcrumb : Breadcrumb);

        /// <summary>
        /// Parses "key=value;key=value". Fields without exactly one '=' or without an integer value
        /// are skipped, and a repeated key keeps its last value. A missing or unreadable file
        /// throws, so callers wrap this.
        /// </summary>
        private static Dictionary<string, int> Fields(string path)
        {
            var values = new Dictionary<string, int>();
            foreach (string field in File.ReadAllText(path).Split(';'))
            {
                string[] pair = field.Split('=');
                if (pair.Length == 2 && int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    values[pair[0].Trim()] = number;
                }
            }
            return values;
        }

        internal struct Plan
        {
            internal int Chunks;
            internal int Rays;
            // 0 = not chunked.
            internal int At;

            // The crash guard is armed.
            internal bool Guarded;
            internal bool Chunked { get { return Chunks > 1; } }

            // The hardware backend, with its own ladder.
            internal bool Hardware;

            // A crash made this plan more careful.
            internal bool Humbled;
        }

        /// <summary>
        /// The breadcrumb is written before the bake and removed only by Disarm. If the process
        /// dies mid-bake, the next Ladder finds it. A failed write is ignored and the bake goes
        /// ahead without a breadcrumb.
        /// </summary>
        internal static void Arm(Plan plan)
        {
            _armed = true;
            _crumbHardware = plan.Hardware;
            try
            {
                string crumb = Crumb(plan.Hardware);
                if (crumb != null)
                {
                    File.WriteAllText(crumb, $"chunks={plan.Chunks};rays={plan.Rays};at={plan.At}");
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void Disarm()
        {
            _armed = false;
            try
            {
                // Uses the path recorded by the last Arm or Ladder. Disarm therefore removes that
                // path's breadcrumb.
                string crumb = Crumb(_crumbHardware);
                if (crumb != null && File.Exists(crumb))
                {
                    File.Delete(crumb);
                }
            }
            catch (Exception)
            {
            }
        }

        // Whether the compute bake runs at all, and in how many chunks. The caller has
        // to bake right away and let Disarm release the guard on success.
        internal static bool Plot(LightVolume volume, bool hardware, out Plan plan, long regionBytes = -1)
        {
            // Without a volume, the planned ray count is 128.
            plan = new Plan { Chunks = 1, Rays = volume != null ? volume.rayCount : 128, Guarded = true, Hardware = hardware };

            // The hardware path has no memory estimate. It returns false only when the ladder
            // sends this run to the CPU.
            if (hardware)
            {
                string reason = HardwareRisk();
                if (reason != null)
                {
                    // A risky card still gets the hardware bake, in a few chunks with fewer rays.
                    plan.Chunks = CarefulHardwareChunks;
                    // Rays are halved but never below 64: 128 becomes 64, 256 becomes 128, and 64
                    // stays 64.
                    plan.Rays = Mathf.Max(CarefulRays, plan.Rays / 2);
                    Plugin.Log.LogInfo($"{Tag} Hardware bake on {SystemInfo.graphicsDeviceName} " +
                        $"({SystemInfo.graphicsDeviceVendor}, {SystemInfo.graphicsMemorySize} MB): " +
                        $"as a precaution in {plan.Chunks} chunks with {plan.Rays} rays - {reason}.");
                }

                Ladder(ref plan);
                return plan.Chunks > 0;
            }

            if (!Count(volume, out long triangles, out long vertices, out int unique, out int instances, out Bounds squarely))
            {
                return false;
            }

            long regionMap = 0L;
            // A caller that knows its exact grid overrides the estimate.
            if (regionBytes >= 0)
            {
                regionMap = regionBytes;
            }
            else if (FinalAscentBuilder.ChainBuild && squarely.size.x > 0f)
            {
                var clipped = FinalAscentLightStrip.Clip(squarely, tell: false);
                // 7 m is the starting spacing for the estimate. FitSpacing coarsens it the same
                // way the real grid would be coarsened.
                float spacing = 7f;
                float fittedStrip = FitSpacing(Cells(clipped, spacing), spacing, tell: false);
                regionMap = MapBytes(Cells(clipped, fittedStrip));
            }

            // BVH, scratch, positions and the light map together.
            long needed = (triangles * (BvhPerTriangle + ScratchPerTriangle) + vertices * PositionPerVertex + regionMap) / (1L << 20);
            int reported = SystemInfo.graphicsMemorySize;
            long allowed = (long)(reported * Share);
            Plugin.Log.LogInfo($"{Tag} Compute bake needs about {needed} MB of video memory: " +
                $"{unique} distinct meshes in {instances} instances, " +
                $"{triangles} triangles (shared counted once)" +
                (regionMap > 0 ? $", light map {regionMap / (1L << 20)} MB" : "") +
                $". Card reports {reported} MB, allowed per chunk {allowed} MB.");

            // This return has to stay ahead of the chunk count, which divides by the allowed
            // share.
            if (reported <= 0)
            {
                Plugin.Log.LogWarning($"{Tag} The card reports no video memory - no number, no calculation, and no calculation, no risk. CPU this time.");
                return false;
            }

            // Chunks by total need, chunks by one buffer (the compute limit).
            int commit = (int)((needed + allowed - 1) / allowed);
            // The BVH buffer alone. For example, 30,000,000 triangles need 1831 MB, which is over
            // 1500, so at least 2 chunks.
            long computeLimit = triangles * BvhPerTriangle / (1L << 20);
            if (computeLimit > MostPerBuffer)
            {
                commit = Mathf.Max(commit, (int)((computeLimit + MostPerBuffer - 1) / MostPerBuffer));
            }

            // Above 32 chunks the bake still runs, in 32.
            plan.Chunks = Mathf.Clamp(commit, 1, MostChunks);

            // Chunked bakes are capped at the careful ray count.
            if (plan.Chunked)
            {
                plan.Rays = Mathf.Min(plan.Rays, CarefulRays);
            }

            // The ladder may change chunks and rays. Zero chunks means the CPU bakes this run.
            Ladder(ref plan);
            if (plan.Chunks == 0)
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

        // Why the hardware bake is risky on this card, or null when it is not.
        private static string HardwareRisk()
        {
            if (SystemInfo.graphicsDeviceVendorID != 0x10DE)
            {
                return "not NVIDIA; an RX 6700 XT demonstrably hung when run in one piece (DEVICE_HUNG)";
            }

            int memory = SystemInfo.graphicsMemorySize;
            // Under 7500 MB counts as small. Zero or negative gets its own reason.
            if (memory < SmallVram)
            {
                return memory <= 0 ? "the card reports no video memory" : "less than 8 GB of video memory";
            }

            string name = SystemInfo.graphicsDeviceName ?? "";
            if (name.IndexOf("GTX", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "GTX card, raytracing without RT cores";
            }

            return null;
        }

        private const int SmallVram = 7500;

        // A level that ran through is remembered and the next run starts there; a crash
        // makes the next start more careful than the level that was tried.
        private static readonly Memo[] Memos = new Memo[2];

        // One per path: compute and hardware.
        private struct Memo
        {
            internal bool Floored;        // the proven level is coarser than the planned one
            internal bool Died;           // a crash breadcrumb was found
            internal int Chunks;
            internal int PlanChunks;      // the planned start
            internal int PlanRays;
            internal int Clean;           // clean runs since the last crash
            internal int Strikes;         // consecutive crashes
        }

        private static void Ladder(ref Plan plan)
        {
            int path = plan.Hardware ? 1 : 0;
            // Setting this here means a Disarm after a ladder that returned without arming still
            // targets this path's breadcrumb.
            _crumbHardware = plan.Hardware;

            Dictionary<string, int> proven = null;
            try
            {
                string level = Where(plan.Hardware ? ProvenHardwareFile : ProvenFile);
                if (level != null && File.Exists(level))
                {
                    proven = Fields(level);
                }
            }
            catch (Exception)
            {
            }

            // A proven file counts only when it holds both chunks and rays.
            bool granted = proven != null && proven.ContainsKey("chunks") && proven.ContainsKey("rays");
            string crash = null;
            bool dead = false;
            try
            {
                crash = Crumb(plan.Hardware);
                dead = crash != null && File.Exists(crash);
            }
            catch (Exception)
            {
            }

            if (!granted && !dead)
            {
                Plugin.Log.LogInfo($"{Tag} Ladder: nothing remembered (neither a proven level nor a crash " +
                    $"breadcrumb under {FinalAscentStore.Folder}) - this run starts at the planned level.");
            }

            // Rebuilt on every call, holding the planned level before the proven and crash
            // adjustments.
            Memos[path] = new Memo { PlanChunks = plan.Chunks, PlanRays = plan.Rays };

            if (granted)
            {
                // Never sharper than this process asked for.
                plan.Chunks = Mathf.Clamp(Mathf.Max(plan.Chunks, proven["chunks"]), 1, MostChunks);
                plan.Rays = Mathf.Clamp(proven["rays"], FewestRays, plan.Rays);

                ref Memo current = ref Memos[path];
                current.Floored = plan.Chunks > Memos[path].PlanChunks || plan.Rays < Memos[path].PlanRays;
                Memos[path].Chunks = plan.Chunks;
                Memos[path].Clean = proven.ContainsKey("clean") ? proven["clean"] : 0;
                Memos[path].Strikes = proven.ContainsKey("strikes") ? proven["strikes"] : 0;
                Plugin.Log.LogInfo($"{Tag} Proven level of this machine ({(plan.Hardware ? "hardware" : "compute")} path): " +
                    $"{proven["chunks"]} chunks, {proven["rays"]} rays - starting there.");
            }

            // A crash makes the next start more careful - never the other way round.
            try
            {
                // A breadcrumb still present means the last armed bake of this path was never
                // disarmed.
                if (crash != null && File.Exists(crash))
                {
                    // twice the chunks and half the rays of the level that died
                    Dictionary<string, int> fields = Fields(crash);
                    Memos[path].Died = true;
                    int tried = fields.ContainsKey("chunks") ? fields["chunks"] : plan.Chunks;
                    int triedRays = fields.ContainsKey("rays") ? fields["rays"] : plan.Rays;
                    int chunk = fields.ContainsKey("at") ? fields["at"] : 0;

                    // For example, 4 chunks and 64 rays that died give 8 chunks and 32 rays. At 32
                    // chunks and 16 rays both clamps hold the values where they are.
                    int lower = Mathf.Clamp(Mathf.Max(plan.Chunks, tried * 2), 1, MostChunks);
                    int lowerRays = Mathf.Clamp(Mathf.Min(plan.Rays, triedRays) / 2, FewestRays, plan.Rays);
                    string where = chunk > 0 ? $"in chunk {chunk} of {tried}" : "in a single pass";
                    // When doubling and halving change nothing, the level that died is already the
                    // lowest.
                    if (lower == tried && lowerRays == triedRays)
                    {
                        // The lowest level died: this run uses the CPU, and the next start
                        // gets one more try at the same level.
                        int prior = fields.ContainsKey("turn") ? fields["turn"] : 0;
                        // On the first death at the lowest level there is no turn field. The
                        // breadcrumb is rewritten with turn=1 instead of deleted, so the next
                        // start takes the retry branch. Arm writes no turn field, so a crash on
                        // that retry sends the start after it back to the CPU.
                        if (prior != 1)
                        {
                            Plugin.Log.LogWarning($"{Tag} The last {(plan.Hardware ? "hardware" : "compute")} bake died on the " +
                                $"LOWEST level ({tried} chunks, " +
                                $"{triedRays} rays) {where}. This " +
                                "run is computed by the CPU; the next start checks the level again.");

                            string persist = Crumb(plan.Hardware);
                            if (persist != null)
                            {
                                File.WriteAllText(persist, $"chunks={tried};rays={triedRays};turn=1");
                            }

                            // Zero chunks tells Plot to leave the bake to the CPU.
                            plan.Chunks = 0;
                            return;
                        }

                        // The retry at the lowest level after a CPU run.
                        plan.Chunks = tried;
                        plan.Rays = triedRays;
                        plan.Humbled = true;
                        Plugin.Log.LogWarning($"{Tag} The last run used the CPU after the lowest level died - it is now " +
                            $"tried AGAIN ({tried} chunks, {triedRays} " +
                            "rays). A crash does not make the CPU the default.");
                        return;
                    }
                    else
                    {
                        plan.Chunks = lower;
                        plan.Rays = lowerRays;
                        plan.Humbled = true;
                        Memos[path].Strikes++;
                        Plugin.Log.LogWarning($"{Tag} The last {(plan.Hardware ? "hardware" : "compute")} bake ({tried} chunks, " +
                            $"{triedRays} rays) never came back {where} - the " +
                            "game went down with it. More careful this time: " +
                            $"{plan.Chunks} chunks, {plan.Rays} rays.");
                        // The at field counts from 1, so chunk - 1 chunks had finished.
                        if (chunk > 1)
                        {
                            Plugin.Log.LogWarning($"{Tag} WARNING: {chunk - 1} chunks ran through before. " +
                                "If a later one dies and the earlier ones do not, something builds " +
                                "up over the runs - then more chunks do not help.");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        internal static long MapBytes(Unity.Mathematics.uint3 res)
        {
            // The first factor is widened to long, so the product of the three axes is taken in 64
            // bits.
            return (long)res.x * res.y * res.z * Peak.CompressableLightMap.UncompressedBytesPerPixel;
        }

        internal static Unity.Mathematics.uint3 Cells(Bounds all, float spacing)
        {
            return new Unity.Mathematics.uint3(Four(all.size.x / spacing), Four(all.size.y / spacing),
                Four(all.size.z / spacing));
        }

        // Rounds up to a multiple of 4, at least 4.
        private static uint Four(float value)
        {
            // Examples: 0.3 becomes 4, 13 becomes 16, and 16 stays 16.
            return (uint)Mathf.Max(4, Mathf.CeilToInt(value / 4f) * 4);
        }

        // Finest spacing that keeps a light map under the 512 MB quota - only on a
        // chain build, and the coarser spacing is capped at MostSpacing.
        internal static float FitSpacing(Unity.Mathematics.uint3 res, float spacing, bool tell)
        {
            if (!FinalAscentBuilder.ChainBuild)
            {
                return spacing;
            }

            long bytes = MapBytes(res);
            // Map bytes grow with the cube of the cell count per axis. Scaling the spacing by the
            // cube root of bytes / 512 MB brings the map to the limit. For example, 4096 MB gives
            // a factor of 2, and 1024 MB gives 1.26, so 7 m becomes 8.82, rounded up to 9 m.
            double cube = Math.Pow(bytes / 536870912.0, 1.0 / 3.0);
            // An axis of 2040 cells or more forces at least 1.25x coarsening, even under the byte
            // limit.
            if (Math.Max(res.x, Math.Max(res.y, res.z)) >= MostCells)
            {
                cube = Math.Max(cube, 1.25);
            }

            if (cube <= 1.0)
            {
                return spacing;
            }

            // Returning the spacing unchanged here ends the fit loop in the SetSize patch.
            if (spacing >= MostSpacing)
            {
                if (tell)
                {
                    Plugin.Log.LogWarning($"{Tag} Light map of this chain stays at {res.x}x{res.y}x{res.z} = {bytes >> 20} MB even at the " +
                        $"coarsest grid ({spacing:0.#} m).");
                }

                return spacing;
            }

            // Here cube > 1 and spacing < 10, so wanted is always coarser than spacing and each
            // fit round makes progress.
            float wanted = Mathf.Min(MostSpacing, Mathf.Ceil((float)(spacing * cube) / SpacingStep) * SpacingStep);

            if (tell)
            {
                Plugin.Log.LogWarning($"{Tag} Light map of this chain would be {res.x}x{res.y}x{res.z} = {bytes >> 20} MB at " +
                    $"{spacing:0.#} m - grid coarsened to {wanted:0.#} m (limit {MostMapBytes >> 20} MB, " +
                    $"{MostCells} cells per axis).");
            }

            return wanted;
        }

        // The same fit for a total the caller assembled itself.
        internal static float FitTotal(long bytes, float spacing, bool tell)
        {
            // Unlike FitSpacing, there is no per-axis cell check and no chain-build check.
            double cube = Math.Pow(bytes / 536870912.0, 1.0 / 3.0);
            if (cube <= 1.0)
            {
                return spacing;
            }

            if (spacing >= MostSpacing)
            {
                if (tell)
                {
                    Plugin.Log.LogWarning($"{Tag} Light regions stay at {bytes >> 20} MB even at the coarsest grid ({spacing:0.#} m).");
                }

                return spacing;
            }

            float wanted = Mathf.Min(MostSpacing, Mathf.Ceil((float)(spacing * cube) / SpacingStep) * SpacingStep);

            if (tell)
            {
                Plugin.Log.LogWarning($"{Tag} Light regions would hold {bytes >> 20} MB at {spacing:0.#} m - grid coarsened to " +
                    $"{wanted:0.#} m (limit {MostMapBytes >> 20} MB).");
            }

            return wanted;
        }

        private static bool Count(LightVolume volume, out long triangles, out long vertices, out int unique, out int instances, out Bounds extent)
        {
            triangles = 0;
            vertices = 0;
            unique = 0;
            instances = 0;
            extent = default;
            bool armed = FinalAscentBuilder.ChainBuild;
            bool first = true;
            // Triangles and vertices are counted once per mesh instance ID. Instances are counted
            // once per renderer.
            var seen = new HashSet<int>();

            try
            {
                // Without a volume, every layer counts as an occluder.
                LayerMask mask = volume != null ? volume.occluderMask : (LayerMask)(~0);
                foreach (var renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    FinalAscentKeepAlive.Tick();
                    if (!FinalAscentBakeFilter.Renderer(renderer, mask))
                    {
                        continue;
                    }

                    string bed = armed && renderer.transform.parent != null ? renderer.transform.parent.name : "";
                    // Water renderers are left out of the extent only; their triangles are still
                    // counted. If nothing else passes, the extent stays zero-sized and Plot skips
                    // the map estimate.
                    if (armed && bed != "WaterMesh" && bed != "Water")
                    {
                        if (first)
                        {
                            extent = renderer.bounds;
                            first = false;
                        }
                        else
                        {
                            extent.Encapsulate(renderer.bounds);
                        }
                    }

                    var filter = renderer.GetComponent<MeshFilter>();
                    var mesh = filter != null ? filter.sharedMesh : null;
                    if (!FinalAscentBakeFilter.Mesh(mesh))
                    {
                        continue;
                    }

                    instances++;

                    if (!seen.Add(mesh.GetInstanceID()))
                    {
                        continue;
                    }

                    unique++;
                    vertices += mesh.vertexCount;
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        triangles += (long)mesh.GetIndexCount(sub) / 3;
                    }
                }

                return true;
            }
            catch (Exception failure)
            {
                Plugin.Log.LogWarning($"{Tag} Memory calculation for the compute bake failed ({failure.Message}) - not risking it.");
                return false;
            }
        }
    }

    // A bake input must be a valid, readable mesh with a positions stream.
    internal static class FinalAscentBakeFilter
    {
        /// <summary>
        /// Keyed by mesh instance ID; cleared only by Reset.
        /// </summary>
        private static readonly Dictionary<int, bool> Verdicts = new Dictionary<int, bool>();

        // Whether a renderer belongs to the occluder set: enabled, on an occluder layer,
        // not tagged DoNotBake, and under a LOD group only the first renderer of LOD1
        // (or of LOD0 when there is only one level).
        internal static bool Renderer(MeshRenderer renderer, LayerMask occluders)
        {
            if (renderer == null || !renderer.enabled)
            {
                return false;
            }

            bool inOccluders = ((1 << renderer.gameObject.layer) & occluders.value) != 0;
            if (!inOccluders)
            {
                return false;
            }

            if (renderer.CompareTag("DoNotBake"))
            {
                return false;
            }

            // Only the direct parent is checked for a LODGroup.
            Transform holder = renderer.transform.parent;
            if (holder == null || !holder.TryGetComponent(out LODGroup lod))
            {
                return true;
            }

            LOD[] levels = lod.GetLODs();
            if (levels == null || levels.Length == 0)
            {
                return true;
            }

            // LOD1 when there are two or more levels, otherwise LOD0. Only the renderer at index 0
            // of that level passes, and other renderers under the group fail.
            Renderer[] finest = levels.Length <= 1 ? levels[0].renderers : levels[1].renderers;
            return finest != null && finest.Length > 0 && finest[0] == renderer;
        }

        internal static bool Mesh(Mesh mesh)
        {
            return mesh != null && mesh.isReadable && mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Position);
        }

        internal static void Reset()
        {
            Verdicts.Clear();
        }

        // Whether the mesh's position stream can be fetched as a vertex buffer. The result
        // is cached per instance ID until Reset, so every caller agrees on the same verdict.
        internal static bool HasVertexBuffer(Mesh mesh)
        {
            if (mesh == null)
            {
                return false;
            }

            int id = mesh.GetInstanceID();
            if (Verdicts.TryGetValue(id, out bool cached))
            {
                return cached;
            }

            bool usable = false;
            try
            {
                if (mesh.vertexCount > 0 && Mesh(mesh))
                {
                    // The Raw target is added before fetching the buffer and is left set on the
                    // mesh afterwards. The probe is disposed at once; only whether a buffer came
                    // back matters.
                    mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                    int stream = mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
                    using GraphicsBuffer probe = mesh.GetVertexBuffer(stream);
                    usable = probe != null;
                }
            }
            catch (Exception)
            {
                usable = false;
            }

            Verdicts[id] = usable;
            return usable;
        }

        // Matrix and bounds values that cannot be baked. Returns the reason, or null when
        // the data looks sane.
        internal static string Insane(in UnityEngine.Rendering.UnifiedRayTracing.MeshInstanceDesc desc)
        {
            var mesh = desc.mesh;
            if (mesh == null)
            {
                return "no mesh";
            }

            if (desc.subMeshIndex < 0 || desc.subMeshIndex >= mesh.subMeshCount)
            {
                return $"submesh {desc.subMeshIndex} of {mesh.subMeshCount}";
            }

            if (mesh.GetIndexCount(desc.subMeshIndex) < 3)
            {
                return $"submesh {desc.subMeshIndex} has " + $"{mesh.GetIndexCount(desc.subMeshIndex)} indices";
            }

            var matrix = desc.localToWorldMatrix;
            for (int i = 0; i < 16; i++)
            {
                float value = matrix[i];
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    return "matrix contains NaN or infinity";
                }
            }

            var scale = matrix.lossyScale;
            float largest = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            float smallest = Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // Scale is compared as absolute values, so a negative scale passes while a near-zero
            // one fails.
            if (smallest < 1e-6f)
            {
                return $"scale almost zero ({scale.x:0.###}/{scale.y:0.###}/{scale.z:0.###})";
            }

            if (largest > 10000f)
            {
                return $"scale absurdly large ({largest:0})";
            }

            var box = mesh.bounds;
            var center = matrix.MultiplyPoint3x4(box.center);
            if (float.IsNaN(center.x) || float.IsInfinity(center.x) ||
                float.IsNaN(center.y) || float.IsInfinity(center.y) ||
                float.IsNaN(center.z) || float.IsInfinity(center.z))
            {
                return "center not finite";
            }

            // Half-diagonal of the mesh bounds times the largest scale axis.
            float extent = box.extents.magnitude * largest;
            if (float.IsNaN(extent) || float.IsInfinity(extent) || extent > 100000f)
            {
                return $"extent absurdly large ({extent:0} m)";
            }

            return null;
        }

        // Whether the instance, with the reach of its largest scaled extent, overlaps the
        // z range.
        internal static bool InSpan(in UnityEngine.Rendering.UnifiedRayTracing.MeshInstanceDesc desc, float fromZ, float toZ)
        {
            // Unlike Insane, there is no null check on the mesh here.
            var mesh = desc.mesh;
            var box = mesh.bounds;
            var center = desc.localToWorldMatrix.MultiplyPoint3x4(box.center);
            var extent = box.extents;
            var scale = desc.localToWorldMatrix.lossyScale;
            // The largest scaled extent on any axis is used as the z reach, so rotated instances
            // are not cut off. Both ends of the span count as overlap.
            float reach = Mathf.Max(Mathf.Abs(extent.x * scale.x), Mathf.Max(Mathf.Abs(extent.y * scale.y), Mathf.Abs(extent.z * scale.z)));
            return center.z + reach >= fromZ && center.z - reach <= toZ;
        }
    }
}
