/*
 * Decides which triangles of rock meshes near the player count as standable, and hands the answer
 * to rendering and to the stand test. Each scan on the main thread picks renderers and non-convex
 * mesh colliders within reach. It gets their vertex data, either directly or through a GPU
 * read-back for meshes the CPU cannot read, and queues jobs for a single background thread. That
 * thread builds one cached shape per mesh and runs FinalAscentStandMath on it. Finished jobs
 * return through a locked list and are applied a few per frame: renderers receive an extra vertex
 * stream, and colliders a per-triangle flag array that Standing reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    /// <summary>
    /// "The Floor Is Lava": for every rock mesh near the player, which triangles are
    /// standable, computed off the main thread (FinalAscentStandMath). Renderers get the
    /// result as an additional vertex stream; mesh colliders get one flag per triangle
    /// that the stand test reads.
    /// </summary>
    internal sealed class FinalAscentLavaRocks
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Lowest upward normal component a surface may have to count as standable under the
        /// fallback rule; 0.64 is roughly a 50-degree slope.
        /// </summary>
        internal const float StandNormal = 0.64f;
        /// <summary>
        /// Fallback rule: six probe rays around the hit, of which five must find footing.
        /// </summary>
        private const int FootRays = 6;
        private const int FootNeed = 5;
        /// <summary>
        /// Each probe starts FootStep above and FootStep sideways from the hit and is cast down
        /// twice FootReach, so it reaches 0.4 below the hit's height.
        /// </summary>
        private const float FootReach = 0.4f;
        private const float FootStep = 0.4f;
        private const float Reach = 70f;
        private const float Drop = 100f;
        /// <summary>
        /// Seconds between scans for rocks to queue or drop.
        /// </summary>
        private const float ScanEvery = 1f;
        /// <summary>
        /// Cap on finished jobs applied per frame, which spreads mesh creation across frames.
        /// </summary>
        private const int UploadsPerFrame = 12;

        /// <summary>
        /// One unit of work for the background thread: either a renderer (stream result) or a
        /// collider (face flags) of one mesh.
        /// </summary>
        private sealed class Job
        {
            internal MeshRenderer Look;
            internal MeshCollider Hull;
            internal bool ForHull;
            internal int MeshId;
            /// <summary>
            /// Source arrays, sent only with the first job of a mesh; later jobs carry null and
            /// reuse the cached shape.
            /// </summary>
            internal Vector3[] Verts;
            internal int[] Tris;
            internal Matrix4x4 ToWorld;
            /// <summary>
            /// Filled by the worker, Result for renderers and Faces for colliders; left null when
            /// there is no shape or the analysis threw.
            /// </summary>
            internal Vector2[] Result;
            internal bool[] Faces;
        }

        private Thread _worker;
        /// <summary>
        /// Set by the worker on an exception, then reported and cleared by the next Tick on the
        /// main thread.
        /// </summary>
        private string _workerFault;

        /// <summary>
        /// Layout of one pending GPU read-back: where the positions sit in the raw vertex buffer
        /// and how the index buffer splits into submeshes.
        /// </summary>
        private sealed class Readback
        {
            internal int Id;
            internal int Count;
            internal int Stride;
            /// <summary>
            /// Stride is the bytes per vertex in the position's stream; Offset is the byte offset
            /// of the position inside one vertex.
            /// </summary>
            internal int Offset;
            internal bool Half;
            internal bool Wide;
            internal SubMeshDescriptor[] Parts;
            /// <summary>
            /// Starts at 2, one per buffer request; the callback that brings it to zero does the
            /// decoding.
            /// </summary>
            internal int Waiting;
            internal byte[] Points;
            internal byte[] Order;
        }

        /// <summary>
        /// Meshes decoded from read-back since the last End, logged there.
        /// </summary>
        private int _gpuRead;
        private string _gpuFault;

        /// <summary>Shapes built by the worker, by mesh instance id.</summary>
        private readonly Dictionary<int, FinalAscentStandMath.Shape> _shapes = new Dictionary<int, FinalAscentStandMath.Shape>();
        /// <summary>
        /// Mesh ids whose arrays have already gone to the worker, so later jobs for the same mesh
        /// carry none.
        /// </summary>
        private readonly HashSet<int> _shapeSent = new HashSet<int>();
        /// <summary>
        /// Working buffers of the analysis, touched only from the worker thread and reused between
        /// jobs.
        /// </summary>
        private readonly FinalAscentStandMath.Scratch _workScratch = new FinalAscentStandMath.Scratch();
        /// <summary>
        /// Also the monitor the worker waits on; the main thread enqueues and pulses under its
        /// lock.
        /// </summary>
        private readonly Queue<Job> _jobs = new Queue<Job>();
        /// <summary>
        /// Finished jobs, appended by the worker and drained by Upload, always under its lock.
        /// </summary>
        private readonly List<Job> _done = new List<Job>();

        /// <summary>
        /// Registered renderers and colliders with the mesh to analyse; cleared by Begin and End.
        /// </summary>
        private readonly Dictionary<MeshRenderer, Mesh> _looks = new Dictionary<MeshRenderer, Mesh>();
        private readonly Dictionary<MeshCollider, Mesh> _hulls = new Dictionary<MeshCollider, Mesh>();
        /// <summary>
        /// Built overlay meshes per renderer, kept across End so Register can reattach them;
        /// destroyed by Forget or when the rock goes out of range.
        /// </summary>
        private readonly Dictionary<MeshRenderer, Mesh> _streams = new Dictionary<MeshRenderer, Mesh>();
        private readonly Dictionary<MeshCollider, bool[]> _faces = new Dictionary<MeshCollider, bool[]>();
        /// <summary>
        /// Components with a job queued or running, so a scan does not queue them twice; cleared
        /// when Upload takes their job.
        /// </summary>
        private readonly HashSet<Component> _pending = new HashSet<Component>();
        /// <summary>
        /// Scan candidates as squared distance, component, mesh.
        /// </summary>
        private readonly List<(float, Component, Mesh)> _scan = new List<(float, Component, Mesh)>();
        private readonly List<Component> _gone = new List<Component>();
        /// <summary>Positions and triangles of unreadable meshes, read back from the GPU
        /// and handed out once to the worker.</summary>
        private readonly Dictionary<int, (Vector3[] Points, int[] Tris)> _gpu = new Dictionary<int, (Vector3[], int[])>();
        /// <summary>
        /// Ids with a read-back in flight; _gpuFailed holds ids whose read-back could not be made
        /// or decoded, which are not queued again until Forget.
        /// </summary>
        private readonly HashSet<int> _gpuWait = new HashSet<int>();
        private readonly HashSet<int> _gpuFailed = new HashSet<int>();
        private bool _active;
        /// <summary>
        /// -1 means no scene, so any scene passed to Begin differs and triggers Forget.
        /// </summary>
        private int _scene = -1;
        /// <summary>
        /// Time.time of the next scan.
        /// </summary>
        private float _scanAt;

        internal void Begin(int scene)
        {
            // A new scene makes every cached stream, flag array and shape stale, so all are
            // dropped; re-entering the same scene keeps them.
            if (scene != _scene)
            {
                Forget();
                _scene = scene;
            }
            _active = true;
            // Zero forces a scan on the first Tick.
            _scanAt = 0f;
            // Registrations are rebuilt by the caller after Begin.
            _looks.Clear();
            _hulls.Clear();
        }

        internal void Register(MeshRenderer look, Mesh mesh)
        {
            if (look == null || mesh == null)
            {
                return;
            }
            _looks[look] = mesh;
            // A renderer that already has a built stream gets it back at once, without waiting for
            // a new job.
            if (_streams.TryGetValue(look, out Mesh stream) && stream != null)
            {
                look.additionalVertexStreams = stream;
            }
        }

        internal void RegisterHull(MeshCollider hull)
        {
            // Only non-convex colliders with a mesh are tracked; others never get face flags, so
            // Standing uses the fallback rule for them.
            if (hull != null && !hull.convex && hull.sharedMesh != null)
            {
                _hulls[hull] = hull.sharedMesh;
            }
        }

        /// <summary>Off: renderers lose their overlay stream; built streams are kept.</summary>
        internal void End()
        {
            _active = false;
            foreach (var kv in _streams)
            {
                if (kv.Key != null)
                {
                    // Only the reference is detached; the mesh stays in _streams for reuse.
                    kv.Key.additionalVertexStreams = null;
                }
            }
            _looks.Clear();
            _hulls.Clear();
            // The failed count is not reset here, because _gpuFailed persists until Forget.
            if (_gpuRead > 0 || _gpuFailed.Count > 0)
            {
                Plugin.Log.LogInfo(Tag + $" The Floor Is Lava: {_gpuRead} unreadable rock meshes read back from the GPU, "
                    + $"{_gpuFailed.Count} without data (fallback rule)" + (_gpuFault != null ? " - last: " + _gpuFault : "."));
                _gpuRead = 0;
                _gpuFault = null;
            }
        }

        /// <summary>End and drop every built stream (level cycle / unload).</summary>
        internal void Forget()
        {
            // End runs first and detaches the streams, so no registered renderer still points at a
            // mesh destroyed below.
            End();
            foreach (var mesh in _streams.Values)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            _streams.Clear();
            _faces.Clear();
            _pending.Clear();
            // Queued jobs are discarded; a job the worker already holds still lands in _done
            // afterwards.
            lock (_jobs)
            {
                _jobs.Clear();
            }
            lock (_done)
            {
                _done.Clear();
            }
            lock (_shapes)
            {
                _shapes.Clear();
            }
            _shapeSent.Clear();
            _gpu.Clear();
            _gpuWait.Clear();
            _gpuFailed.Clear();
            // Makes the next Begin treat any scene as new.
            _scene = -1;
        }

        /// <summary>Called every frame: uploads finished results, and about once a second
        /// queues rocks within reach and drops the results of rocks that are out of range.</summary>
        internal void Tick(Vector3 here)
        {
            if (_workerFault != null)
            {
                Plugin.Log.LogWarning(Tag + " The Floor Is Lava: rock computation disrupted - " + _workerFault);
                _workerFault = null;
            }
            // Upload runs every frame, even when inactive or between scans, so finished jobs keep
            // landing.
            Upload();
            if (!_active || Time.time < _scanAt)
            {
                return;
            }
            _scanAt = Time.time + ScanEvery;
            _scan.Clear();
            _gone.Clear();
            // The done flag says whether the component already has its result: a stream for a
            // renderer, flags for a collider.
            foreach (var kv in _looks)
            {
                if (kv.Key != null)
                {
                    Consider(kv.Key, kv.Key.bounds, kv.Value, _streams.ContainsKey(kv.Key), here);
                }
            }
            foreach (var kv in _hulls)
            {
                if (kv.Key != null)
                {
                    Consider(kv.Key, kv.Key.bounds, kv.Value, _faces.ContainsKey(kv.Key), here);
                }
            }
            // Rocks past drop distance lose their result; they are queued again once back within
            // reach.
            foreach (var part in _gone)
            {
                if (part is MeshRenderer renderer)
                {
                    renderer.additionalVertexStreams = null;
                    UnityEngine.Object.Destroy(_streams[renderer]);
                    _streams.Remove(renderer);
                }
                else
                {
                    _faces.Remove((MeshCollider)part);
                }
            }
            if (_scan.Count == 0)
            {
                return;
            }
            // Nearest rocks are queued first, so the worker handles them first.
            _scan.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            lock (_jobs)
            {
                foreach (var c in _scan)
                {
                    Component part = c.Item2;
                    Mesh mesh = c.Item3;
                    // Shapes are keyed by mesh instance id, so renderers and colliders sharing one
                    // mesh build it once.
                    int id = mesh.GetInstanceID();
                    Vector3[] verts = null;
                    int[] tris = null;
                    if (!_shapeSent.Contains(id))
                    {
                        // The shape depends only on the mesh, so its data is sent to the
                        // worker once per mesh; later jobs reuse the cached shape.
                        if (!Source(mesh, id, out verts, out tris))
                        {
                            continue; // read-back or GPU read pending: asked again later
                        }
                        _shapeSent.Add(id);
                    }
                    var look = part as MeshRenderer;
                    // ToWorld goes to the analysis together with the cached shape, so each
                    // instance of a shared mesh gets its own result.
                    _jobs.Enqueue(new Job
                    {
                        Look = look,
                        Hull = part as MeshCollider,
                        ForHull = look == null,
                        MeshId = id,
                        ToWorld = look != null ? look.localToWorldMatrix : part.transform.localToWorldMatrix,
                        Verts = verts,
                        Tris = tris,
                    });
                    _pending.Add(part);
                }
                // One pulse for the whole batch; the worker drains the queue before it waits
                // again.
                Monitor.Pulse(_jobs);
            }
            // Starts a new worker if none has run or its thread has ended.
            StartWorker();
        }

        /// <summary>Vertex and triangle data of a mesh for the worker: the mesh itself
        /// when readable; otherwise, once, the GPU's own vertices and triangles read back
        /// into plain arrays. Until the read-back lands the rock is asked again next scan.</summary>
        private bool Source(Mesh mesh, int id, out Vector3[] verts, out int[] tris)
        {
            verts = null;
            tris = null;
            // Readable meshes are copied at once; the worker drops the arrays after building the
            // shape.
            if (mesh.isReadable)
            {
                verts = mesh.vertices;
                tris = mesh.triangles;
                return true;
            }
            if (_gpu.TryGetValue(id, out var data))
            {
                // Removed when handed out, so the decoded arrays are held only until the worker
                // gets them.
                _gpu.Remove(id);
                verts = data.Points;
                tris = data.Tris;
                return true;
            }
            // HashSet.Add fails while a read-back is in flight, so a mesh has at most one fetch at
            // a time; failed meshes are not fetched again.
            if (!_gpuFailed.Contains(id) && _gpuWait.Add(id))
            {
                Fetch(mesh, id);
            }
            return false;
        }

        /// <summary>Requests the position and index buffers of a mesh the CPU cannot read;
        /// once both have arrived they are decoded into plain arrays. Positions may be
        /// 32-bit or 16-bit floats.</summary>
        private void Fetch(Mesh mesh, int id)
        {
            try
            {
                int attribute = mesh.GetVertexAttributeStream(VertexAttribute.Position);
                var format = mesh.GetVertexAttributeFormat(VertexAttribute.Position);
                // Only 32-bit and 16-bit float positions are decoded; any other format, or a
                // missing position attribute, marks the mesh failed.
                if (attribute < 0 || format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16)
                {
                    Failed(id, "Lageformat " + format);
                    return;
                }
                var read = new Readback
                {
                    Id = id,
                    Count = mesh.vertexCount,
                    Stride = mesh.GetVertexBufferStride(attribute),
                    Offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position),
                    Half = format == VertexAttributeFormat.Float16,
                    Wide = mesh.indexFormat == IndexFormat.UInt32,
                    Parts = new SubMeshDescriptor[mesh.subMeshCount],
                    Waiting = 2,
                };
                // Submesh ranges are captured now, because the index buffer arrives later as raw
                // bytes.
                for (int s = 0; s < read.Parts.Length; s++)
                {
                    read.Parts[s] = mesh.GetSubMesh(s);
                }
                var points = mesh.GetVertexBuffer(attribute);
                var order = mesh.GetIndexBuffer();
                // If either buffer is missing, the other is released and the mesh is marked
                // failed.
                if (points == null || order == null)
                {
                    points?.Dispose();
                    order?.Dispose();
                    Failed(id, "no buffer");
                    return;
                }
                // Each callback copies the bytes, releases its buffer and counts down; Unity runs
                // these callbacks on the main thread, so Readback needs no lock.
                AsyncGPUReadback.Request(points, r =>
                {
                    // On error the bytes stay null, which Arrived treats as failure.
                    read.Points = r.hasError ? null : r.GetData<byte>(0).ToArray();
                    points.Dispose();
                    Arrived(read);
                });
                AsyncGPUReadback.Request(order, r =>
                {
                    read.Order = r.hasError ? null : r.GetData<byte>(0).ToArray();
                    order.Dispose();
                    Arrived(read);
                });
            }
            catch (Exception e)
            {
                Failed(id, e.GetType().Name + ": " + e.Message);
            }
        }

        private void Arrived(Readback read)
        {
            // The first of the two callbacks only counts down; the second does the decoding.
            if (--read.Waiting > 0)
            {
                return;
            }
            _gpuWait.Remove(read.Id);
            try
            {
                // A vertex buffer shorter than Count times Stride bytes counts as no data.
                if (read.Points == null || read.Order == null || read.Points.Length < read.Count * read.Stride)
                {
                    Failed(read.Id, "readback empty");
                    return;
                }
                var verts = new Vector3[read.Count];
                for (int i = 0; i < read.Count; i++)
                {
                    // Example: with Stride 24 and Offset 0, vertex 3 starts at byte 72; half
                    // floats take 2 bytes per component, floats 4.
                    int at = i * read.Stride + read.Offset;
                    verts[i] = read.Half
                        ? new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(read.Points, at)),
                            Mathf.HalfToFloat(BitConverter.ToUInt16(read.Points, at + 2)),
                            Mathf.HalfToFloat(BitConverter.ToUInt16(read.Points, at + 4)))
                        : new Vector3(BitConverter.ToSingle(read.Points, at),
                            BitConverter.ToSingle(read.Points, at + 4),
                            BitConverter.ToSingle(read.Points, at + 8));
                }
                var tris = new List<int>();
                int width = read.Wide ? 4 : 2;
                foreach (var part in read.Parts)
                {
                    // Non-triangle submeshes, and ranges that would run past the index bytes, are
                    // skipped without failing the whole mesh.
                    if (part.topology != MeshTopology.Triangles || (part.indexStart + part.indexCount) * width > read.Order.Length)
                    {
                        continue;
                    }
                    for (int i = 0; i < part.indexCount; i++)
                    {
                        // Example: with 16-bit indices and indexStart 300, the first index of that
                        // submesh is read at byte 600; baseVertex shifts it into the shared vertex
                        // array.
                        int at = (part.indexStart + i) * width;
                        int index = read.Wide ? (int)BitConverter.ToUInt32(read.Order, at) : (int)BitConverter.ToUInt16(read.Order, at);
                        tris.Add(index + part.baseVertex);
                    }
                }
                // Left for Source to hand to the worker on the next scan.
                _gpu[read.Id] = (verts, tris.ToArray());
                _gpuRead++;
            }
            catch (Exception e)
            {
                Failed(read.Id, e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Marks the mesh failed until Forget, after which Consider skips it and its collider keeps
        /// the fallback rule; only the latest reason is kept for the log.
        /// </summary>
        private void Failed(int id, string why)
        {
            _gpuWait.Remove(id);
            _gpuFailed.Add(id);
            _gpuFault = why;
        }

        /// <summary>
        /// Sorts a component by the squared distance from here to the nearest point of its bounds.
        /// Done components are dropped past 100 m, and not-done, not-pending ones are queued within
        /// 70 m. In between, a done result is kept, so a rock at 80 m is neither rebuilt nor
        /// dropped.
        /// </summary>
        private void Consider(Component part, Bounds box, Mesh mesh, bool done, Vector3 here)
        {
            if (!done && _gpuFailed.Contains(mesh.GetInstanceID()))
            {
                return;
            }
            float d2 = (box.ClosestPoint(here) - here).sqrMagnitude;
            if (done && d2 > 100f * 100f)
            {
                _gone.Add(part);
                return;
            }
            if (!done && !_pending.Contains(part) && d2 <= 70f * 70f)
            {
                _scan.Add((d2, part, mesh));
            }
        }

        private void Upload()
        {
            List<Job> bag = null;
            lock (_done)
            {
                if (_done.Count > 0)
                {
                    // At most UploadsPerFrame jobs are taken, oldest first; the rest wait for the
                    // next frame.
                    int n = Mathf.Min(UploadsPerFrame, _done.Count);
                    bag = _done.GetRange(0, n);
                    _done.RemoveRange(0, n);
                }
            }
            if (bag == null)
            {
                return;
            }
            foreach (Job job in bag)
            {
                // A job without a result still clears pending, so its rock is queued again on a
                // later scan.
                if (job.ForHull)
                {
                    _pending.Remove(job.Hull);
                    if (job.Hull != null && job.Faces != null)
                    {
                        _faces[job.Hull] = job.Faces;
                    }
                    continue;
                }
                _pending.Remove(job.Look);
                if (job.Look == null || job.Result == null)
                {
                    continue;
                }
                var mesh = new Mesh
                {
                    name = "FA_LavaStand",
                };
                // One float2 per vertex in TexCoord7, attached as an additional vertex stream
                // beside the rock's own mesh.
                mesh.SetVertexBufferParams(job.Result.Length, new VertexAttributeDescriptor(VertexAttribute.TexCoord7, VertexAttributeFormat.Float32, 2));
                mesh.SetVertexBufferData(job.Result, 0, 0, job.Result.Length);
                // The overlay is never read back: its stream lives in VRAM, not in a
                // buffer that is also held in RAM.
                mesh.UploadMeshData(true);
                // Any previous overlay for this renderer is destroyed before it is replaced.
                if (_streams.TryGetValue(job.Look, out Mesh old) && old != null)
                {
                    UnityEngine.Object.Destroy(old);
                }
                _streams[job.Look] = mesh;
                // Attached only while active and still registered; otherwise it waits in _streams
                // for Register.
                if (_active && _looks.ContainsKey(job.Look))
                {
                    job.Look.additionalVertexStreams = mesh;
                }
            }
        }

        private void StartWorker()
        {
            if (_worker != null && _worker.IsAlive)
            {
                return;
            }
            // A background thread does not keep the process alive at exit.
            _worker = new Thread(Work) { IsBackground = true, Name = "FA_LavaRocks" };
            _worker.Start();
        }

        private void Work()
        {
            while (true)
            {
                Job job;
                lock (_jobs)
                {
                    // The loop guards against waking up to an empty queue.
                    while (_jobs.Count == 0)
                    {
                        Monitor.Wait(_jobs);
                    }
                    job = _jobs.Dequeue();
                }
                try
                {
                    // A null shape, meaning no cache entry and no arrays, leaves the job without a
                    // result.
                    FinalAscentStandMath.Shape shape = ShapeOf(job.MeshId, job.Verts, job.Tris);
                    if (shape != null)
                    {
                        FinalAscentStandMath.Analyze(shape, job.ToWorld, _workScratch, !job.ForHull);
                        if (job.ForHull)
                        {
                            int faces = shape.Tris.Length / 3;
                            job.Faces = new bool[faces];
                            // Copied out because the next job reuses the scratch Stand array; one
                            // flag per triangle.
                            Array.Copy(_workScratch.Stand, job.Faces, faces);
                        }
                        else
                        {
                            job.Result = FinalAscentStandMath.Stream(shape, _workScratch);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The job is still handed back afterwards, so its component leaves pending.
                    _workerFault = e.GetType().Name + ": " + e.Message;
                }
                // The shape is cached; the source arrays are no longer needed.
                job.Verts = null;
                job.Tris = null;
                lock (_done)
                {
                    _done.Add(job);
                }
            }
        }

        /// <summary>A hit on a measured mesh collider stands only where its triangle was
        /// found standable. Anything else (no triangle index, or a hull not measured yet)
        /// falls to the old rule.</summary>
        internal bool Standing(RaycastHit hit, int ground)
        {
            if (hit.collider is MeshCollider hull && hit.triangleIndex >= 0 && _faces.TryGetValue(hull, out bool[] faces))
            {
                // A triangle index past the array counts as not standable rather than falling
                // back.
                return hit.triangleIndex < faces.Length && faces[hit.triangleIndex];
            }
            return Footing(hit, ground);
        }

        /// <summary>Old rule: up-facing enough, and standing room around it.</summary>
        private static bool Footing(RaycastHit hit, int ground)
        {
            if (hit.normal.y < StandNormal)
            {
                return false;
            }
            int under = 0;
            for (int i = 0; i < FootRays; i++)
            {
                // Six directions 60 degrees apart on a circle of radius FootStep.
                float a = i * Mathf.PI * 2f / FootRays;
                Vector3 around = hit.point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * FootStep + Vector3.up * FootStep;
                // A probe counts if it hits ground that faces up enough within FootStep of the
                // hit's height.
                if (Physics.Raycast(around, Vector3.down, out RaycastHit under_, FootReach * 2f, ground, QueryTriggerInteraction.Ignore)
                    && under_.normal.y >= StandNormal && Mathf.Abs(under_.point.y - hit.point.y) <= FootStep)
                {
                    under++;
                }
                // Stops once too few probes remain: with 6 rays needing 5, a second miss (rays 0
                // and 1) leaves at most 4 and returns false.
                if (under + (FootRays - 1 - i) < FootNeed)
                {
                    return false;
                }
            }
            return under >= FootNeed;
        }

        /// <summary>
        /// The lock is released during Build, so Forget on the main thread is not held up by it;
        /// the result is stored under a second lock.
        /// </summary>
        private FinalAscentStandMath.Shape ShapeOf(int id, Vector3[] verts, int[] tris)
        {
            FinalAscentStandMath.Shape shape;
            lock (_shapes)
            {
                if (_shapes.TryGetValue(id, out shape))
                {
                    return shape;
                }
            }
            if (verts == null || tris == null)
            {
                return null;
            }
            shape = FinalAscentStandMath.Build(verts, tris);
            lock (_shapes)
            {
                _shapes[id] = shape;
            }
            return shape;
        }
    }
}
