/*
 * Builds and runs the visuals for the volcano's falling rocks. It makes procedural rock meshes and
 * reads a rock material off-thread from the game's asset file, with a plain fallback. It also
 * draws a warning field on the terrain under each rock and keeps particle systems for trail smoke,
 * landing shards, dust and an ash plume. Shared meshes and materials are built once, through
 * WarmRock and the staged Warm or lazily by Root, and every per-instance object hangs under one
 * persistent root. Spawn sets up a rock's pooled body and field, Fly moves it, Shatter handles the
 * landing, and Free returns its parts once Gone reports the field has faded. Draw renders the
 * fields for a camera, and Tick keeps queues, tint and the ash plume going each frame or clears
 * everything outside a run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

// The volcano's side of the show: its rocks in the game's own material, the warning field on the
// ground, the smoke, the shards and the ash.
internal sealed partial class FinalAscentVolcanoLook
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// ReadRock returns the first Material object in RockFile whose name equals this.
    /// </summary>
    private const string RockMaterial = "M_Rock_Volcano";
    private const string RockFile = "resources.assets";

    /// <summary>
    /// With the ten entries of MarkRings this gives 1 + 9 × 32 = 289 vertices per field.
    /// </summary>
    private const int MarkSpokes = 32;      // edges on each ring of the warning field
    private const float MarkLift = 0.1f;     // the field floats a touch over the terrain
    private const float MarkIn = 0.25f;     // its quick fade-in
    private const float MarkOut = 0.35f;    // and its fade-out after the landing
    /// <summary>
    /// Besides marking where blinking starts as a fraction of the flight, 0.6 is also the lit share
    /// of each blink cycle and a mesh parameter in Meshes.
    /// </summary>
    private const float BlinkFrom = 0.6f;   // the blinking starts here
    /// <summary>
    /// Blink derives its own rates: its formula starts at 2 cycles per second and ends at 6,
    /// matching these two values.
    /// </summary>
    private const float BlinkSlow = 2f;     // of a rock's flight, slowly...
    private const float BlinkFast = 6f;     // ...and then fast

    private const float FlakeRate = 1800f;
    private const float EmberRate = 1200f;
    private const float PuffEvery = 0.07f;   // the smoke along the trail
    /// <summary>
    /// Lifetime in seconds of each trail puff.
    /// </summary>
    private const float PuffLife = 2.2f;

    /// <summary>
    /// Fly scales a rock up with a smoothstep of its elapsed time over this.
    /// </summary>
    private const float AppearFor = 0.3f;    // a rock grows to its full size over this time

    /// <summary>
    /// Shatter interpolates shard and dust counts between these bounds by rock size.
    /// </summary>
    private const int ShardsLeast = 8;
    private const int ShardsMost = 14;
    private const int DustLeast = 10;
    private const int DustMost = 16;
    /// <summary>
    /// AshTick releases AshPuffs puffs over about AshSeconds; AshDrag is the ash system's velocity
    /// drag.
    /// </summary>
    private const int AshPuffs = 100;
    private const float AshSeconds = 10f;
    private const float AshDrag = 0.1f;

    /// <summary>
    /// Four boulder and four shard meshes, built once by Meshes and shared by every instance.
    /// </summary>
    private static UnityEngine.Mesh[] _boulders;
    private static UnityEngine.Mesh[] _shards;
    private static UnityEngine.Material _rockMat;         // the game's own rock material
    private static UnityEngine.Material _plainMat;        // the stone fallback, where that's missing
    /// <summary>
    /// Reason text for the warning Skin logs when the rock material cannot be had.
    /// </summary>
    private static string _rockError = "";
    private static UnityEngine.Material _smokeMat;
    private static UnityEngine.Material _ashMat;
    /// <summary>
    /// Also decides how Puff colours particles, which material the ash gets, and whether Tick moves
    /// the smoke's render queue.
    /// </summary>
    private static bool _peakSmoke;                       // the smoke uses the game's own puff
    private static UnityEngine.Material _markMat;         // the warning that shows where each will land
    private static bool _markShaded;                      // on the mod's shader, or the plain fallback
    private static UnityEngine.Material _flakeMat;
    private static UnityEngine.Material _emberMat;

    private static int[] _markTris;                       // the field always has the same cut
    /// <summary>
    /// Scratch arrays reused by every Mark call. The mesh setters take their contents, and the ring
    /// fractions are identical for every field, so several rocks can point at _markRing.
    /// </summary>
    private static UnityEngine.Vector3[] _markSpots;
    private static UnityEngine.Vector2[] _markDisc;
    private static float[] _markRing;
    /// <summary>
    /// One property block, refilled before each shaded field draw.
    /// </summary>
    private readonly UnityEngine.MaterialPropertyBlock _block = new();
    /// <summary>
    /// Pools: inactive rock bodies come back here from Shatter and Free, and field meshes from
    /// Free.
    /// </summary>
    private readonly Stack<GameObject> _bodies = new();
    private readonly Stack<Mesh> _marks = new();
    /// <summary>
    /// Parent of every per-instance object; null until Root runs, and Tick does nothing while it is
    /// null.
    /// </summary>
    private GameObject _root;
    private ParticleSystem _smoke;
    private ParticleSystem _ash;
    private ParticleSystem _shardPs;
    private ParticleSystem _flakes;
    private ParticleSystem _embers;
    /// <summary>
    /// Next times Tick refreshes the render queues (once a second) and the tint (every half
    /// second).
    /// </summary>
    private float _queueAt;
    private float _tintAt;
    /// <summary>
    /// Ash plume state: Ash sets it, AshTick counts _ashLeft down to zero.
    /// </summary>
    private Vector3 _ashAt;
    private float _ashStart;
    private int _ashLeft;
    /// <summary>
    /// Puff tint multipliers, 1 until Tint runs.
    /// </summary>
    private float _tr = 1f, _tg = 1f, _tb = 1f;

    /// <summary>
    /// Converts meters to world units using the game's unit-to-meter factor.
    /// </summary>
    private static float Units(float meters) => meters / CharacterStats.unitsToMeters;

    /// <summary>
    /// Ring radii as fractions of the field radius: a centre point, rings out to the rim at 1, and
    /// an outer ring at 1.07 that the fallback path keeps fully transparent.
    /// </summary>
    private static readonly float[] MarkRings = [0f, 0.16f, 0.32f, 0.48f, 0.62f, 0.75f, 0.86f, 0.93f, 1f, 1.07f];
    private static readonly Color SmokeInk = new(0.42f, 0.39f, 0.37f, 1f);
    private static readonly Color AshInk = new(0.30f, 0.28f, 0.27f, 1f);
    private static readonly Color DustInk = new(0.60f, 0.55f, 0.50f, 1f);
    private static readonly Color WarnInk = new(1f, 0.07f, 0.04f, 1f);      // the rings keep their own loud colour
    private static readonly Color FlakeInk = new(0.34f, 0.32f, 0.31f, 1f);
    private static readonly Color EmberLow = new(1f, 0.38f, 0.06f, 1f);
    private static readonly Color EmberHigh = new(1f, 0.62f, 0.16f, 1f);

    /// <summary>
    /// Per-draw inputs for the mod's field shader.
    /// </summary>
    private static readonly int ProgressId = Shader.PropertyToID("_Progress");
    private static readonly int FadeId = Shader.PropertyToID("_Fade");
    private static readonly int BlinkId = Shader.PropertyToID("_Blink");

    /// <summary>
    /// Shared vertex colour array used by shaded fields; the fallback path gives each rock its own
    /// array.
    /// </summary>
    private static Color[] _markTones;

    // The rock material's data is read off-thread from the game's files, once.
    internal static void WarmRock()
    {
        if (_rockState != 0) return;   // already reading, or done
        // The disk reader's root is set here on the calling thread, before the worker starts.
        FinalAscentDiskFile.Root = Application.dataPath;
        // Set before queueing, so a second call and Warm both see that a read is under way.
        _rockState = 1;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Files can be busy for a moment when this thread looks: one more try after a pause.
                try
                {
                    _rockData = ReadRock();
                }
                catch (Exception)
                {
                    // If this second read also throws, the outer catch records the error and sets
                    // the state to -1.
                    Thread.Sleep(500);
                    _rockData = ReadRock();
                }

                // A file read that finds no matching material also ends at -1, with its own
                // message.
                if (_rockData == null) _rockError = $"no '{RockMaterial}' in {RockFile}";
                // The state is published last with an interlocked write, and the main thread only
                // reads _rockData after it sees 2.
                Interlocked.Exchange(ref _rockState, _rockData != null ? 2 : -1);
            }
            catch (Exception e)
            {
                _rockError = e.GetType().Name + ": " + e.Message;
                Interlocked.Exchange(ref _rockState, -1);
            }
            finally
            {
                // Called whatever the outcome of the read.
                FinalAscentDiskFile.Forget();
            }
        });
    }

    /// <summary>
    /// Filled by the worker; Skin turns it into a Material on the main thread and then drops it.
    /// </summary>
    private static FinalAscentShroomTreeData.MatData _rockData;

    /// <summary>
    /// Walks every object in the file and reads only the name header of each material, building the
    /// full material data just for the first name match; null when none matches.
    /// </summary>
    private static FinalAscentShroomTreeData.MatData ReadRock()
    {
        FinalAscentDiskFile file = FinalAscentDiskFile.Get(RockFile);
        foreach (KeyValuePair<long, FinalAscentDiskFile.Entry> obj in file.Objects)
        {
            if (obj.Value.ClassId != 21) continue;   // 21: Unity's Material class
            if (FinalAscentDiskData.S(file.ReadHead(obj.Key, "m_Name"), "m_Name") != RockMaterial) continue;
            return FinalAscentShroomTreeData.Material(file, obj.Key);
        }

        return null;
    }

    // Spread over a few frames: the rocks' meshes first, then their material once its file has been
    // read, then the other materials.
    private static int _warm;

    /// <summary>
    /// Does one stage per call and returns true once all three are done. Stage 1 returns false
    /// without advancing while the file read is still running; a later call retries it.
    /// </summary>
    internal static bool Warm()
    {
        switch (_warm)
        {
            case 0:
                Meshes();
                break;
            case 1:
                // When no read has started yet, Skin starts one and returns the plain material for
                // now; Tick swaps the shards over once the game material exists.
                if (_rockState == 1) return false;   // its files are still being read
                Skin();
                break;
            case 2:
                Materials();
                break;
            default:
                return true;
        }

        // After stage 2 _warm becomes 3, so this returns true and later calls go straight to the
        // default case.
        _warm++;
        return _warm > 2;
    }

    private static int _rockState;   // 0 nothing yet, 1 reading, 2 done, -1 nothing there to have

    /// <summary>
    /// Returns the game's rock material once it is built, otherwise the plain URP Lit fallback, or
    /// null when neither can be made. It can start the file read itself.
    /// </summary>
    private static Material Skin()
    {
        if (_rockMat != null) return _rockMat;
        if (_rockState == 0) WarmRock();
        if (_rockState == 2)
        {
            // Built on the main thread from the data the worker read; the raw data is released
            // right after.
            _rockMat = FinalAscentShroomTrees.FromDisk(_rockData);
            _rockData = null;
            if (_rockMat != null)
            {
                Plugin.Log.LogInfo($"{Tag} Volcano: rocks in material '{_rockMat.name}' ({_rockMat.shader.name}).");
                return _rockMat;
            }

            _rockError = "material could not be built";
            // A failed build is treated like a missing material, so it is not attempted again.
            _rockState = -1;
        }

        // The warning is logged only while no plain material exists, which is normally just once.
        if (_rockState == -1 && _plainMat == null)
            Plugin.Log.LogWarning($"{Tag} Volcano: '{RockMaterial}' missing ({_rockError}) - rocks in plain gray.");
        // The fallback: URP Lit, dark and dull.
        if (_plainMat == null)
        {
            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            if (lit != null)
            {
                _plainMat = new Material(lit) { name = "FA_VolcanoRockPlain", hideFlags = HideFlags.HideAndDontSave };
                _plainMat.SetColor("_BaseColor", new Color(0.12f, 0.115f, 0.11f, 1f));
                _plainMat.SetFloat("_Smoothness", 0.1f);
            }
        }

        // Null when the URP Lit shader cannot be found.
        return _plainMat;
    }

    /// <summary>
    /// Each material is built only while its field is null, so repeated calls are cheap and only
    /// fill gaps.
    /// </summary>
    private static void Materials()
    {
        // The smoke off the rocks and the ash: the game's own puff when it is there, or the mod's
        // drawn puff as the fallback.
        if (_smokeMat == null)
        {
            // Null here means the game's own puff is unavailable, which also switches Puff to
            // tinted colours.
            _smokeMat = FinalAscentCloudWork.Puff(0.9f, "Vulkanrauch");
            _peakSmoke = _smokeMat != null;
            if (_smokeMat == null) _smokeMat = FinalAscentAvalancheLook.PuffMaterial("FA_VolcanoSmoke", 1f, 4f);
        }

        // The ash follows the smoke's choice, so both use the same kind of puff.
        if (_ashMat == null)
            _ashMat = _peakSmoke
                ? FinalAscentCloudWork.Puff(1f, "Vulkanasche")
                : FinalAscentAvalancheLook.PuffMaterial("FA_VolcanoAsh", 20f, 50f);

        if (_flakeMat == null) _flakeMat = FinalAscentAvalancheLook.PuffMaterial("FA_VolcanoFlakes", 0.05f, 0.3f);

        // Without the volcano shader the embers fall back to the flakes' material.
        if (_emberMat == null)
        {
            Shader ember = FinalAscentAvalancheLook.VolcanoShader(true);
            // When the embers share the flakes' material, Tick sees that by reference and leaves
            // its queue at the flakes' value.
            _emberMat = ember != null ? new Material(ember) { name = "FA_VolcanoEmbers", hideFlags = HideFlags.HideAndDontSave } : _flakeMat;
        }

        if (_markMat == null)
        {
            Shader shader = FinalAscentAvalancheLook.VolcanoShader(false);
            if (shader != null)
            {
                _markMat = new Material(shader) { name = "FA_VolcanoMark", hideFlags = HideFlags.HideAndDontSave };
                // _markShaded picks Draw's path: shader properties instead of per-vertex alpha.
                _markShaded = true;
            }
            else
            {
                // The fallback draws with vertex colours, so Draw writes each vertex's alpha
                // itself.
                Shader vc = Shader.Find("Hidden/Internal-Colored");
                if (vc != null)                                      // vertex colours, alpha blended
                {
                    _markMat = new Material(vc) { name = "FA_VolcanoMark", hideFlags = HideFlags.HideAndDontSave };
                    _markMat.SetInt("_SrcBlend", 5);
                    _markMat.SetInt("_DstBlend", 10);
                    // No depth writes for the translucent field; the negative bias below and
                    // MarkLift help keep it visible over the ground it lies on.
                    _markMat.SetInt("_ZWrite", 0);
                    _markMat.SetInt("_ZTest", 4);
                    _markMat.SetInt("_Cull", 0);
                    _markMat.SetFloat("_ZBias", -1f);
                    _markMat.SetColor("_Color", new Color(1.2f, 1.2f, 1.2f, 1f));
                }
                else
                {
                    Plugin.Log.LogWarning($"{Tag} Volcano: no shader for the warning field - it stays invisible.");
                }
            }
        }
    }

    /// <summary>
    /// Builds the shared meshes once, from fixed seeds, so every run gets the same shapes.
    /// </summary>
    private static void Meshes()
    {
        if (_boulders != null) return;
        _boulders = new Mesh[4];
        for (int i = 0; i < _boulders.Length; i++)
            _boulders[i] = Rock("FA_VolcanoBoulder" + i, 71 + (i * 13), 2, 9, BlinkFrom, 0.85f, 0.85f);
        _shards = new Mesh[4];
        for (int i = 0; i < _shards.Length; i++)
            _shards[i] = Rock("FA_VolcanoShard" + i, 131 + (i * 17), 1, 6, 0.4f, 0.75f, BlinkFrom);
    }

    // A convex lump: a subdivided icosahedron carved by random planes, squashed in height,
    // then centred and scaled to a unit size.
    private static Mesh Rock(string name, int seed, int detail, int planes, float least, float most, float squash)
    {
        // A fixed seed gives the same lump for the same arguments.
        var r = new System.Random(seed);
        var pts = new List<Vector3>();
        var tris = new List<int>();
        Ico(detail, pts, tris);

        var n = new Vector3[planes];
        var size = new float[planes];
        for (int i = 0; i < planes; i++)
        {
            Vector3 d = new(
                (float)r.NextDouble() - .5f,
                (float)r.NextDouble() - .5f,
                (float)r.NextDouble() - .5f);
            // A near-zero random direction would normalise badly, so it becomes straight up.
            n[i] = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.up;
            // Each plane's distance from the centre, between least and most.
            size[i] = Mathf.Lerp(least, most, (float)r.NextDouble());
        }

        Vector3 small = Vector3.one * float.MaxValue, big = Vector3.one * float.MinValue;
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p = pts[i];
            float cut = 1f;
            for (int k = 0; k < planes; k++)
            {
                float d = Vector3.Dot(p, n[k]);
                // A point far along a plane's normal is pulled back onto that plane: with size 0.6
                // and d 0.9, cut becomes 0.667. Points with d of 0.05 or less ignore the plane.
                if (d > 0.05f) cut = Mathf.Min(cut, size[k] / d);
            }

            // cut starts at 1 and only shrinks, so points are only ever moved inward.
            Vector3 v = p * cut;
            v.y *= squash;
            pts[i] = v;
            small = Vector3.Min(small, v);
            big = Vector3.Max(big, v);
        }

        Vector3 mid = (small + big) * .5f;
        Vector3 ext = big - small;
        // The largest side becomes 1: extents of 1.6, 1.2 and 1.4 give scale 0.625.
        float scale = 1f / Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));

        // Every triangle corner gets its own vertex, so recalculated normals stay per face and the
        // rock looks faceted.
        var vertices = new Vector3[tris.Count];
        var uvs = new Vector2[tris.Count];
        var colors = new Color[tris.Count];
        var indices = new int[tris.Count];
        for (int k = 0; k < tris.Count; k++)
        {
            Vector3 p = (pts[tris[k]] - mid) * scale;
            vertices[k] = p;
            // A simple planar projection shifted by half, reused for the second UV set.
            uvs[k] = new Vector2(p.x + p.z, p.y) + Vector2.one * .5f;
            colors[k] = Color.white;
            indices[k] = k;
        }

        var mesh = new Mesh
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave,
            vertices = vertices,
            uv = uvs,
            uv2 = uvs,
            colors = colors,
            triangles = indices,
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Starts from a unit icosahedron of 12 points and 20 faces; each pass splits every triangle
    /// into four, pushing new midpoints out to the sphere. Two passes give 320 faces on 162 points.
    /// </summary>
    private static void Ico(int detail, List<Vector3> pts, List<int> tris)
    {
        // The golden ratio, which places the icosahedron's corners.
        float t = (1f + Mathf.Sqrt(5f)) * .5f;
        foreach (Vector3 p in new[]
        {
            new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
            new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
            new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
        })
            pts.Add(p.normalized);

        tris.AddRange(new[]
        {
            0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
            3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
        });

        for (int pass = 0; pass < detail; pass++)
        {
            // A fresh midpoint table per pass, so the edge shared by two triangles reuses one new
            // point.
            var mids = new Dictionary<long, int>();
            var next = new List<int>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                int ab = Mid(pts, mids, a, b), bc = Mid(pts, mids, b, c), ca = Mid(pts, mids, c, a);
                // The three corner triangles and the middle one keep the parent's winding.
                next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }

            tris.Clear();
            tris.AddRange(next);
        }
    }

    private static int Mid(List<Vector3> pts, Dictionary<long, int> mids, int a, int b)
    {
        // The smaller index goes in the high half: edge 5–3 and edge 3–5 both give (3 << 32) | 5.
        long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        if (mids.TryGetValue(key, out int index)) return index;
        // The midpoint is pushed back onto the unit sphere.
        pts.Add(((pts[a] + pts[b]) * .5f).normalized);
        mids[key] = pts.Count - 1;
        return pts.Count - 1;
    }

    // One rock: its body flying in, and the warning field over its landing point.
    internal void Spawn(FinalAscentVolcanoRock rock)
    {
        // Makes sure the root, meshes, materials and particle systems exist.
        Root();
        // Seeded by the rock, so the same rock always gets the same mesh, starting turn and spin.
        var r = new System.Random(rock.Seed);
        GameObject body = _bodies.Count > 0 ? _bodies.Pop() : NewBody();
        body.GetComponent<MeshFilter>().sharedMesh = _boulders[r.Next(_boulders.Length)];
        // Set on every spawn, so pooled bodies switch to the game material once Skin can give it.
        body.GetComponent<MeshRenderer>().sharedMaterial = Skin();

        rock.Turn = Quaternion.Euler((float)r.NextDouble() * 360f, (float)r.NextDouble() * 360f,
            (float)r.NextDouble() * 360f);
        Vector3 axis = new((float)r.NextDouble() - .5f, (float)r.NextDouble() - .5f, (float)r.NextDouble() - .5f);
        rock.Axis = axis.sqrMagnitude > 1e-4f ? axis.normalized : Vector3.right;
        // Spin between 60 and 160 degrees per second.
        rock.Spin = 60f + (100f * (float)r.NextDouble());
        // Smoke as soon as the rock is there.
        rock.NextPuff = rock.SpawnAt;
        rock.Body = body;
        body.SetActive(true);
        // A MarkFrom of float.MaxValue means this rock has no warning field.
        if (rock.MarkFrom < float.MaxValue) Mark(rock);
        // Places the body at its start at zero scale before it is first drawn.
        Fly(rock, 0f);
    }

    private GameObject NewBody()
    {
        var body = new GameObject("FA_VolcanoRock");
        body.transform.SetParent(_root.transform, false);
        body.AddComponent<MeshFilter>();
        MeshRenderer renderer = body.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
        // New bodies stay inactive until Spawn turns them on.
        body.SetActive(false);
        return body;
    }

    // Where a rock is at one point of its flight: from its start to just over its landing point,
    // dropping ever faster.
    internal static UnityEngine.Vector3 Where(FinalAscentVolcanoRock rock, float u)
    {
        // The path ends 0.35 × size meters over the landing point, not on the ground.
        UnityEngine.Vector3 over = rock.Land + UnityEngine.Vector3.up * Units(rock.Size * MarkOut);
        UnityEngine.Vector3 at = UnityEngine.Vector3.Lerp(rock.Start, over, u);
        // Across, the motion is linear, but height follows u squared: at u 0.5 the rock is halfway
        // across with only a quarter of its drop done.
        at.y = rock.Start.y + ((over.y - rock.Start.y) * u * u);
        return at;
    }

    /// <summary>
    /// The flight fraction from time, taking the flight as 4 seconds from SpawnAt.
    /// </summary>
    internal UnityEngine.Vector3 Where(FinalAscentVolcanoRock rock) =>
        Where(rock, UnityEngine.Mathf.Clamp01((UnityEngine.Time.time - rock.SpawnAt) / 4f));

    // One point of this rock's flight: where it is, its size growing in, and its smoke trail.
    internal void Fly(FinalAscentVolcanoRock rock, float u)
    {
        if (rock.Body == null) return;
        // Seconds since spawn, on the same 4 second flight.
        float since = u * 4f;
        Transform transform = rock.Body.transform;
        transform.SetPositionAndRotation(
            Where(rock, u), Quaternion.AngleAxis(rock.Spin * since, rock.Axis) * rock.Turn);
        // A smoothstep on size: at 0.15 s grow is 0.5 and the scale factor 0.5 × 0.5 × 2 = 0.5;
        // full size from 0.3 s on.
        float grow = UnityEngine.Mathf.Clamp01(since / AppearFor);
        transform.localScale =
            UnityEngine.Vector3.one * (Units(rock.Size) * grow * grow * (3f - (2f * grow)));

        float now = UnityEngine.Time.time;
        // Emits every puff that is due, each at the point of the flight matching its own time, so
        // a slow frame still leaves an even trail.
        while (rock.NextPuff <= now)
        {
            float z = UnityEngine.Mathf.Clamp01((rock.NextPuff - rock.SpawnAt) / 4f);
            rock.NextPuff += PuffEvery;
            // Puffs in the first 3% of the flight are skipped, though the clock still advances
            // past them.
            if (z <= 0.03f) continue;
            Vector3 drift = Random.insideUnitSphere * Units(0.6f);
            Puff(_smoke, Where(rock, z), drift, Units(rock.Size) * Random.Range(0.9f, 1.3f), PuffLife, SmokeInk, 0.7f);
        }
    }

    // The landing: the body gone, shards thrown out, and dust along the ground.
    internal void Shatter(FinalAscentVolcanoRock rock)
    {
        // The body goes back to the pool at the landing; Free then finds it null.
        if (rock.Body != null)
        {
            rock.Body.SetActive(false);
            _bodies.Push(rock.Body);
            rock.Body = null;
        }

        Root();
        // 0 for size 3 or less, 1 for 8 or more: size 5.5 gives 0.5, so 11 shards and 13 dust
        // puffs.
        float big = UnityEngine.Mathf.InverseLerp(3f, 8f, rock.Size);
        // The burst centre is 0.3 × size meters over the landing point.
        Vector3 at = rock.Land + (Vector3.up * Units(rock.Size * AppearFor));

        // The shards: up and out, falling back onto the ground.
        int shards = Mathf.RoundToInt(Mathf.Lerp(ShardsLeast, ShardsMost, big));
        for (int i = 0; i < shards; i++)
        {
            // Normalised, so every shard starts on a ring a quarter of the size away and flies
            // outward.
            Vector2 ring = Random.insideUnitCircle.normalized;
            Vector3 dir = new(ring.x, 0f, ring.y);
            _shardPs.Emit(new ParticleSystem.EmitParams
            {
                position = at + (dir * Units(rock.Size * MarkIn)),
                velocity = (dir * Units(Random.Range(4f, 9f))) + (Vector3.up * Units(Random.Range(3f, 8f))),
                startSize = Units(Random.Range(MarkOut, 1f) * (rock.Size / 4.5f)),
                startLifetime = Random.Range(2.5f, 4f),
                rotation3D = new Vector3(
                    Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f)),
                angularVelocity3D = Random.insideUnitSphere * 400f,
                startColor = Color.white,
            }, 1);
        }

        // The dust: spread wide and low over the spot.
        int puffs = Mathf.RoundToInt(Mathf.Lerp(DustLeast, DustMost, big));
        for (int i = 0; i < puffs; i++)
        {
            // Not normalised, so the dust fills the disc instead of a ring.
            Vector2 ring = Random.insideUnitCircle;
            Vector3 dir = new(ring.x, 0f, ring.y);
            Puff(_smoke, at + (dir * Units(rock.Size * .45f)), (dir * Units(Random.Range(1.5f, 4f))) + (Vector3.up * Units(Random.Range(1f, 3f))),
                Units(rock.Size) * Random.Range(1.3f, 2.4f), Random.Range(3f, 5f), DustInk, 0.9f);
        }
    }

    // Done once its field has faded out.
    internal bool Gone(FinalAscentVolcanoRock rock, float since) => since >= MarkOut;

    // Its graphics away now: the body back to the pool, the field back to theirs.
    internal void Free(FinalAscentVolcanoRock rock)
    {
        // Safe after Shatter: the body is already null then.
        if (rock.Body != null)
        {
            rock.Body.SetActive(false);
            _bodies.Push(rock.Body);
            rock.Body = null;
        }

        // The field mesh keeps its data; Mark overwrites it on reuse.
        if (rock.Mark != null) { _marks.Push(rock.Mark); rock.Mark = null; }
        if (rock.Whoosh != null) { rock.Whoosh.Stop(); rock.Whoosh = null; }
    }

    // Its own field: the same cut every time, its heights measured on the terrain where it lands.
    private void Mark(FinalAscentVolcanoRock rock)
    {
        // Ensures the field material exists.
        if (_markMat == null) Materials();
        int rings = MarkRings.Length;
        // 289 vertices: one centre plus 32 on each of the nine other rings.
        int spokes = 1 + (rings - 1) * MarkSpokes;
        // The triangle list is built once and shared by every field mesh.
        if (_markTris == null) _markTris = MarkTris(rings);
        Mesh mark = _marks.Count > 0 ? _marks.Pop() : NewMark();
        if (_markSpots == null || _markSpots.Length != spokes)
        {
            _markSpots = new Vector3[spokes];
            _markDisc = new Vector2[spokes];
            _markRing = new float[spokes];
            _markTones = new Color[spokes];
        }

        Vector3[] points = _markSpots;
        Vector2[] scales = _markDisc;
        float[] rings01 = _markRing;
        // Each rock keeps its own ground flags, since Draw reads them later.
        var ground = new bool[spokes];
        // The field radius: a size 4 rock gives 3 meters.
        float radius = Units(rock.Size * 0.5f + 1f);
        // Rays start radius + 4 m above the landing height and reach 2 × radius + 10 m down.
        float reach = rock.Land.y + radius + Units(4f);
        float fall = (radius * 2f) + Units(10f);
        float lift = Units(MarkLift);
        // The same solid layer mask the shards collide with.
        int walls = FinalAscentThunder.Solid;
        int slot = 0;
        for (int ring = 0; ring < rings; ring++)
        {
            int spokesIn = ring == 0 ? 1 : MarkSpokes;
            for (int spoke = 0; spoke < spokesIn; spoke++)
            {
                // Ring 0 has one spoke at radius 0, the centre point.
                float a = spoke * (360f / MarkSpokes) * Mathf.Deg2Rad;
                float x = rock.Land.x + (Mathf.Cos(a) * (MarkRings[ring] * radius));
                float z = rock.Land.z + (Mathf.Sin(a) * (MarkRings[ring] * radius));
                // The terrain at each spot, from above straight down. A spot without ground near the
                // landing height gets the flat-at-landing fallback and stays hidden.
                bool hit = Physics.Raycast(new Vector3(x, reach, z), Vector3.down, out RaycastHit h, fall, walls,
                               QueryTriggerInteraction.Ignore)
                           && Mathf.Abs(h.point.y - rock.Land.y) < radius * 1.2f;
                // Points without accepted ground still get a position, flat at the landing height,
                // so the mesh stays whole.
                points[slot] = hit ? h.point + (Vector3.up * lift) : new Vector3(x, rock.Land.y + lift, z);
                // The UV carries the disc coordinate, with length 1 at the rim.
                scales[slot] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * MarkRings[ring];
                rings01[slot] = MarkRings[ring];
                ground[slot] = hit;
                slot++;
            }
        }

        // Shaded fields can share one colour array, since Draw never changes it; the fallback
        // needs a separate array per rock because Draw rewrites it each frame.
        rock.Tones = _markShaded ? _markTones : new Color[spokes];
        // Alpha 0 hides the points that found no ground.
        for (int i = 0; i < spokes; i++) rock.Tones[i] = new Color(1f, 1f, 1f, ground[i] ? 1f : 0f);
        // Clears the pooled mesh's old data before the new arrays go in.
        mark.Clear();
        mark.vertices = points;
        mark.uv = scales;
        mark.colors = rock.Tones;
        mark.triangles = _markTris;
        mark.RecalculateBounds();
        rock.Mark = mark;
        rock.Rings = rings01;
        rock.Ground = ground;
    }

    private static Mesh NewMark()
    {
        Mesh mesh = new() { name = "FA_VolcanoMark", hideFlags = HideFlags.HideAndDontSave };
        // Marked dynamic because the fallback path rewrites its colours every frame.
        mesh.MarkDynamic();
        return mesh;
    }

    /// <summary>
    /// Vertex 0 is the centre and ring r (r ≥ 1) starts at 1 + (r − 1) × 32. Gives 32 centre
    /// triangles plus 8 bands of 64, 544 in all.
    /// </summary>
    private static int[] MarkTris(int rings)
    {
        var indices = new List<int>();
        for (int spoke = 0; spoke < MarkSpokes; spoke++)
        {
            indices.Add(0);
            indices.Add(1 + ((spoke + 1) % MarkSpokes));
            indices.Add(1 + spoke);
        }

        for (int ring = 1; ring < rings - 1; ring++)
        {
            // Ring 1 gives inner 1 and outer 33; the last band joins ring 8 to the outer ring 9.
            int inner = 1 + ((ring - 1) * MarkSpokes);
            int outer = inner + MarkSpokes;
            for (int spoke = 0; spoke < MarkSpokes; spoke++)
            {
                int next = (spoke + 1) % MarkSpokes;
                indices.Add(inner + spoke);
                indices.Add(inner + next);
                indices.Add(outer + spoke);
                indices.Add(inner + next);
                indices.Add(outer + next);
                indices.Add(outer + spoke);
            }
        }

        return indices.ToArray();
    }

    // Draws every showing warning field for this camera.
    internal void Draw(UnityEngine.Camera eye, List<FinalAscentVolcanoRock> rocks)
    {
        // Without any field material nothing is drawn.
        if (_markMat == null) return;
        float now = UnityEngine.Time.time;
        foreach (FinalAscentVolcanoRock rock in rocks)
        {
            if (rock.Mark == null || !rock.Spawned) continue;
            float age = now - rock.MarkFrom;
            // The field has not started yet.
            if (age < 0f) continue;
            // Share of the warning time passed, with the span kept at least 0.1 s: 1 s into a 2 s
            // warning gives 0.5.
            float progress = UnityEngine.Mathf.Clamp01(age / UnityEngine.Mathf.Max(0.1f, rock.LandAt - rock.MarkFrom));
            // Fades in over 0.25 s and, once landed, out over 0.35 s: 0.1 s in gives 0.4, and
            // 0.175 s after landing halves it.
            float fade = UnityEngine.Mathf.Clamp01(age / MarkIn) *
                         (rock.Landed ? UnityEngine.Mathf.Clamp01(1f - ((now - rock.LandAt) / MarkOut)) : 1f);
            if (fade <= 0f) continue;
            float blink = Blink(progress, rock.LandAt - rock.MarkFrom);
            if (_markShaded)
            {
                _block.SetFloat(ProgressId, progress);
                _block.SetFloat(FadeId, fade);
                _block.SetFloat(BlinkId, blink);
                UnityEngine.Graphics.DrawMesh(
                    rock.Mark, UnityEngine.Matrix4x4.identity, _markMat, 0, eye, 0, _block, false, false);
            }
            else
            {
                // Blink dims the field to 45% instead of switching it off.
                float bright = UnityEngine.Mathf.Lerp(0.45f, 1f, blink) * fade;
                UnityEngine.Color[] tones = rock.Tones;
                for (int i = 0; i < tones.Length; i++)
                {
                    float ring = rock.Rings[i];
                    UnityEngine.Color color = WarnInk;
                    // Hidden where no ground was found and on the outer ring; the rim at 1 is
                    // strongest; inner rings already passed by progress show brighter, so the fill
                    // sweeps outward.
                    if (!rock.Ground[i] || ring > 1.001f) color.a = 0f;
                    else if (ring > 0.999f) color.a = 0.95f * bright;
                    else color.a = (ring <= progress ? 0.45f : 0.22f) * bright;
                    tones[i] = color;
                }

                // Written back to the mesh each frame, since this path has no shader inputs.
                rock.Mark.colors = tones;
                UnityEngine.Graphics.DrawMesh(
                    rock.Mark, UnityEngine.Matrix4x4.identity, _markMat, 0, eye, 0, null, false, false);
            }
        }
    }

    // Solid up to BlinkFrom of the flight, then on and off, ever faster until the landing.
    private static float Blink(float u, float seconds)
    {
        // The lit share of each cycle is also 0.6. Rate rises linearly from 2 to 6 cycles per
        // second over the last 40% of the warning, since a is that span in seconds.
        if (u < BlinkFrom) return 1f;
        float a = 0.4f * seconds;
        float b = (u - BlinkFrom) * seconds;
        // With seconds 4 and u 0.8: a 1.6, b 0.8, n = 1.6 + 0.8 = 2.4; fraction 0.4 < 0.6, so lit.
        float n = (2f * b) + (4f * b * b / (2f * a));
        return n - UnityEngine.Mathf.Floor(n) < BlinkFrom ? 1f : 0f;
    }

    // The ash plume from the vent, let out over AshSeconds.
    internal void Ash(Vector3 vent)
    {
        // A new call restarts the plume at the new vent.
        Root();
        _ashAt = vent;
        _ashStart = Time.time;
        _ashLeft = AshPuffs;
    }

    private void AshTick()
    {
        while (_ashLeft > 0)
        {
            // Dividing by 100 matches AshPuffs, so done runs from 0 to 0.99.
            float done = (AshPuffs - _ashLeft) / 100f;
            // Puff k is due at 10 × (k/100)^1.5 s: the 26th (done 0.25) waits until 1.25 s, so
            // puffs come fastest early on.
            if (Time.time < _ashStart + (AshSeconds * Mathf.Pow(done, 1.5f))) return;
            _ashLeft--;
            // Later puffs spread wider and rise slower, from 34 down to 14 m/s.
            Vector2 spread = Random.insideUnitCircle * Units(30f) * (0.5f + done);
            Vector3 drift = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * Units(3f);
            Puff(_ash, _ashAt + new Vector3(spread.x, 0f, spread.y),
                (Vector3.up * Units(Mathf.Lerp(34f, 14f, done))) + drift,
                Units(Random.Range(70f, 120f)), Random.Range(50f, 70f), AshInk, 1f);
        }
    }

    internal void Tick(bool inRun)
    {
        // Nothing exists before Root has run.
        if (_root == null) return;
        if (!inRun)
        {
            // Outside a run, the plume stops and all particles are cleared.
            _ashLeft = 0;
            if (_smoke != null) _smoke.Clear();
            if (_ash != null) _ash.Clear();
            if (_shardPs != null) _shardPs.Clear();
            Fall(0f, null);
            return;
        }

        if (Time.time >= _queueAt)
        {
            _queueAt = Time.time + 1f;
            // Keeps the field just after the avalanche's queue, the puffs after it and embers
            // last.
            int queue = FinalAscentAvalancheLook.DrawQueue();
            if (_markMat != null) _markMat.renderQueue = queue + 1;
            // The game's own puff keeps its queue.
            if (_smokeMat != null && !_peakSmoke) _smokeMat.renderQueue = queue + 2;
            if (_ashMat != null) _ashMat.renderQueue = queue + 2;
            if (_flakeMat != null) _flakeMat.renderQueue = queue + 2;
            if (_emberMat != null && _emberMat != _flakeMat) _emberMat.renderQueue = queue + 3;

            ParticleSystemRenderer shardLook = _shardPs != null ? _shardPs.GetComponent<ParticleSystemRenderer>() : null;
            Material skin = Skin();
            // Moves the shards to the game's rock material once Skin can give it.
            if (shardLook != null && skin != null && shardLook.sharedMaterial != skin) shardLook.sharedMaterial = skin;
        }

        if (Time.time >= _tintAt)
        {
            _tintAt = Time.time + 0.5f;
            Tint();
        }

        AshTick();
        // Fall (elsewhere in the class) takes the volcano's ash value and the main camera each
        // frame.
        Fall(FinalAscentVolcano.Ash, Camera.main);
    }

    /// <summary>
    /// Builds a looping world-space system in a 40 × 18 × 40 m box with zero emission rate, so
    /// particles appear only when emitted; null without a material.
    /// </summary>
    private ParticleSystem Drift(string name, Material look, int cap, float lifeLeast, float lifeMost,
        float sizeLeast, float sizeMost, float upMost, float upLeast)
    {
        if (look == null) return null;
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared before configuring, then played at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = cap;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeLeast, lifeMost);
        main.startSize = new ParticleSystem.MinMaxCurve(Units(sizeLeast), Units(sizeMost));
        main.startSpeed = 0f;
        main.gravityModifier = 0f;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 0f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(Units(40f), Units(18f), Units(40f));

        ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(Units(-0.12f), Units(0.12f));
        // The rising speed is random between upLeast and upMost.
        velocity.y = new ParticleSystem.MinMaxCurve(Units(upLeast), Units(upMost));
        velocity.z = new ParticleSystem.MinMaxCurve(Units(-0.12f), Units(0.12f));

        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        noise.strength = Units(MarkIn);
        noise.frequency = 0.08f;
        noise.scrollSpeed = 0.03f;
        noise.quality = ParticleSystemNoiseQuality.Low;

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.None;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = look;
        ps.Play();
        return ps;
    }

    // How much daylight there is, darker as the sky darkens.
    internal static float Daylight()
    {
        // Without a full day-night setup the blend counts as full day.
        DayNightManager day = DayNightManager.instance;
        float blend = day != null && day.currentProfile != null && day.newProfile != null ? day.dayNightBlend : 1f;
        // Only the day half of the blend counts: blend 0.75 gives 0.5 and daylight 0.575 before
        // the dark-sky factor.
        float sun = Mathf.Clamp01((2f * blend) - 1f);
        return Mathf.Lerp(0.15f, 1f, sun) * Mathf.Lerp(1f, 0.3f, FinalAscentDarkSky.Lift);
    }

    // The puffs' tint: the brightness of the day and half the colour of its light.
    private void Tint()
    {
        DayNightManager day = DayNightManager.instance;
        Light sun = day != null ? day.sun : null;
        Light moon = day != null ? day.moon : null;
        // The sun if enabled, else an enabled moon, else the sun anyway, which may be null.
        Light light = sun != null && sun.enabled ? sun : moon != null && moon.enabled ? moon : sun;
        float blend = day != null && day.currentProfile != null && day.newProfile != null ? day.dayNightBlend : 1f;
        float daylight = Mathf.Clamp01((2f * blend) - 1f);
        Color color = light != null ? light.color.linear : Color.white;
        // The 0.0001 floor keeps a black light from dividing by zero.
        float top = Mathf.Max(Mathf.Max(color.r, color.g), Mathf.Max(color.b, 0.0001f));
        float bright = Mathf.Lerp(0.3f, 1f, daylight) * Mathf.Lerp(1f, 0.3f, FinalAscentDarkSky.Lift);
        // Each channel is normalised by the brightest and half blended to white: light (1, 0.8,
        // 0.6) gives factors 1, 0.9 and 0.8 times bright.
        _tr = bright * Mathf.Lerp(1f, color.r / top, 0.5f);
        _tg = bright * Mathf.Lerp(1f, color.g / top, 0.5f);
        _tb = bright * Mathf.Lerp(1f, color.b / top, 0.5f);
    }

    private void Puff(ParticleSystem into, Vector3 at, Vector3 velocity, float size, float life, Color ink, float alpha)
    {
        // Missing systems, from missing materials, just get no particles.
        if (into == null) return;
        Color linear = ink.linear;
        // The game's puff takes the raw ink and a random rotation; the mod's puff gets the ink
        // tinted in linear space, then turned back to gamma.
        var emit = new ParticleSystem.EmitParams
        {
            position = at,
            velocity = velocity,
            startSize = size,
            startLifetime = life,
            rotation = _peakSmoke ? Random.Range(0f, 360f) : 0f,
            startColor = _peakSmoke
                ? new Color(ink.r, ink.g, ink.b, alpha)
                : new Color(
                    Mathf.LinearToGammaSpace(linear.r * _tr),
                    Mathf.LinearToGammaSpace(linear.g * _tg),
                    Mathf.LinearToGammaSpace(linear.b * _tb),
                    alpha),
        };
        into.Emit(emit, 1);
    }

    /// <summary>
    /// Order matters: meshes and materials must exist before the particle systems, which return
    /// null without a material and need the shard meshes.
    /// </summary>
    private void Root()
    {
        if (_root != null) return;
        Meshes();
        Materials();
        _root = new GameObject("FA_VolcanoLook");
        // Kept across scene loads; Release destroys it.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        // Tints before the first puffs go out.
        Tint();
        _smoke = Puffs("FA_VolcanoSmoke", _smokeMat, 3000, 0f, 0.55f, 1.7f);
        _ash = Puffs("FA_VolcanoAsh", _ashMat, 300, AshDrag, 0.5f, 2.6f);
        _shardPs = Shards();
    }

    private ParticleSystem Puffs(string name, Material look, int cap, float drag, float sizeFrom, float sizeTo)
    {
        if (look == null) return null;
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = cap;
        main.gravityModifier = 0f;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 0f;

        // Alpha fades in over the first 8% of life, holds near 0.85 to 60% and fades to 0 at the
        // end.
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                new GradientAlphaKey(0.85f, 0.6f), new GradientAlphaKey(0f, 1f),
            });
        ParticleSystem.ColorOverLifetimeModule colorOverLife = ps.colorOverLifetime;
        colorOverLife.enabled = true;
        colorOverLife.color = new ParticleSystem.MinMaxGradient(gradient);

        ParticleSystem.SizeOverLifetimeModule sizeOverLife = ps.sizeOverLifetime;
        sizeOverLife.enabled = true;
        // Size grows from sizeFrom to sizeTo, halfway there at 30% of life.
        sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, sizeFrom), new Keyframe(0.3f, (sizeFrom + sizeTo) * 0.5f), new Keyframe(1f, sizeTo)));

        if (drag > 0f)
        {
            ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // A speed limit of 1000 leaves only the drag acting.
            limit.limit = new ParticleSystem.MinMaxCurve(1000f);
            limit.drag = new ParticleSystem.MinMaxCurve(drag);
            limit.multiplyDragByParticleSize = false;
            limit.multiplyDragByParticleVelocity = false;
        }

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.maxParticleSize = 3f;
        renderer.sharedMaterial = look;
        ps.Play();
        return ps;
    }

    private ParticleSystem Shards()
    {
        var go = new GameObject("FA_VolcanoShards");
        go.transform.SetParent(_root.transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 600;
        // Full gravity, so shards arc and fall back.
        main.gravityModifier = 1f;
        main.startRotation3D = true;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 0f;

        ParticleSystem.SizeOverLifetimeModule sizeOverLife = ps.sizeOverLifetime;
        sizeOverLife.enabled = true;
        sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0f)));

        ParticleSystem.CollisionModule collision = ps.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        collision.collidesWith = FinalAscentThunder.Solid;
        collision.quality = ParticleSystemCollisionQuality.Medium;
        // Shards bounce and lose speed at 0.35 on hitting solid layers; moving colliders are
        // ignored.
        collision.bounce = new ParticleSystem.MinMaxCurve(MarkOut);
        collision.dampen = new ParticleSystem.MinMaxCurve(MarkOut);
        collision.radiusScale = 0.5f;
        collision.enableDynamicColliders = false;

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        // Each shard draws as one of the four shard meshes.
        renderer.SetMeshes(_shards);
        renderer.alignment = ParticleSystemRenderSpace.World;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = true;
        // Maybe the plain material at first; Tick swaps it later.
        renderer.sharedMaterial = Skin();
        ps.Play();
        return ps;
    }

    internal void Release()
    {
        if (_root != null)
        {
            // Destroying the root takes every body and particle system with it.
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        // The pooled bodies were children of the root, so the pool is emptied too; static meshes
        // and materials remain for the next Root.
        _bodies.Clear();
    }
}
