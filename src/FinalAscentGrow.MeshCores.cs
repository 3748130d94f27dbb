using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Unity.Collections;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // ---- Wall-print ---------------------------------------------------
        // 32-bit FNV-1a over one integer per field, rounded to 1/16. The
        // grid's rows above its bottom are handed to ExitLip.Print as a
        // ribbon, then folded with the grid's own counts.
        internal static uint PrintOf(RibbonGrid g)
        {
            // n is at least 1, so a grid with one row or none still yields a one-row ribbon; the
            // index clamp below then repeats row Rows rather than reading past it.
            int across = g.S.Length, n = Mathf.Max(1, g.Rows - 1);
            var r = new FinalAscentExitLip.Ribbon
            {
                Xs = g.S, Rows = new[] { n }, Count = n,
                Point = new Vector3[across, n], Normal = new Vector3[across, n],
            };
            for (int i = 0; i < across; i++)
                for (int j = 0; j < n; j++)
                {
                    // Row j of the ribbon is grid row j + 1, which skips the bottom row; that row
                    // is folded in separately through Bottom.Count.
                    r.Point[i, j] = g.P[i, Mathf.Min(j + 1, g.Rows)];
                    r.Normal[i, j] = g.N[i, Mathf.Min(j + 1, g.Rows)];
                }
            return Print(FinalAscentExitLip.Print(r), g.Bottom.Count, g.Rise, g.Rows);
        }

        // ---- Summit pile zip-and-weld -------------------------------------
        // Two chains merge by interleaving: the second is shifted by `shiftB`
        // and turned to run the same way as the first, then whichever chain
        // is behind in arc-length fraction advances, one triangle per step.
        // Each facet is faced by the two chains' horizontal normals.
        internal static GrowMesh ZipperCore(
            List<CutPoint> a, List<CutPoint> b, Vector3 shiftB)
        {
            if (a == null || b == null || a.Count < 2 || b.Count < 2) return null;
            var twin = new List<CutPoint>(b.Count);
            foreach (var z in b) { var p = z; p.P += shiftB; twin.Add(p); }
            // Sum of squared distances between matching ends when b keeps its order; the next line
            // is the same sum with b's ends swapped.
            float start = (a[0].P - twin[0].P).sqrMagnitude + (a[a.Count - 1].P - twin[twin.Count - 1].P).sqrMagnitude;
            float end = (a[0].P - twin[twin.Count - 1].P).sqrMagnitude + (a[a.Count - 1].P - twin[0].P).sqrMagnitude;
            // Reversing happens before Fractions and before the vertices are copied, so both the
            // arc-length walk and the index ranges see the turned order.
            if (end < start) twin.Reverse();                 // oppositely ordered by geometry, not assumption

            float[] fa = Fractions(a), fb = Fractions(twin);
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var cols = new List<Color>();
            var uvs = new List<Vector2>();
            foreach (var c in a) { verts.Add(c.P); norms.Add(c.N); cols.Add(c.C); uvs.Add(c.U); }
            // Vertices of the second chain start at this offset, so second + j addresses twin[j]
            // in the merged arrays.
            int second = verts.Count;
            foreach (var c in twin) { verts.Add(c.P); norms.Add(c.N); cols.Add(c.C); uvs.Add(c.U); }

            var tri = new List<int>();
            int i = 0, j = 0;
            // The loop runs (a.Count - 1) + (twin.Count - 1) times, one triangle each; for
            // example, chains of 4 and 3 points give 5 triangles.
            while (i < a.Count - 1 || j < twin.Count - 1)
            {
                // Once the second chain reaches its end, only the first can advance, and the
                // reverse also holds; a tie in fraction advances the first chain.
                bool advanceA = j >= twin.Count - 1 || (i < a.Count - 1 && fa[i + 1] <= fb[j + 1]);
                // Only the horizontal parts of the two normals are summed, so a facet's facing
                // ignores the slope of either chain.
                var outward = new Vector3(a[i].N.x + twin[j].N.x, 0f, a[i].N.z + twin[j].N.z);
                if (advanceA) { Facing(verts, tri, i, i + 1, second + j, outward); i++; }
                else { Facing(verts, tri, i, second + j + 1, second + j, outward); j++; }
            }
            // The result has a single sub-mesh, with the vertices of a followed by those of the
            // turned and shifted b.
            return new GrowMesh { V = verts.ToArray(), N = norms.ToArray(), C = cols.ToArray(), U = uvs.ToArray(), Sub = { tri.ToArray() } };
        }

        private static float[] Fractions(List<CutPoint> line)
        {
            var param = new float[line.Count];
            for (int k = 1; k < line.Count; k++)
            {
                float dx = line[k].P.x - line[k - 1].P.x, dz = line[k].P.z - line[k - 1].P.z;
                param[k] = param[k - 1] + Mathf.Sqrt(dx * dx + dz * dz);
            }
            float total = param[line.Count - 1];
            // Arc length is measured in x and z only. When the total is zero, the points get even
            // fractions instead, so there is no divide by zero; for example, 3 stacked points get
            // 0, 0.5 and 1.
            for (int k = 0; k < param.Length; k++) param[k] = total > 0f ? param[k] / total : (float)k / (param.Length - 1);
            return param;
        }

        // ---- Per-vertex transform -----------------------------------------
        // Two spaces touch every vertex - local for what the mesh stores,
        // world for what f keys on: each vertex goes to world space, its
        // height is mapped by f and rounded to 1/16, and it comes back to
        // local space after `moveAfter` is taken off.
        internal static Vector3[] SquashCore(
            Vector3[] local, Matrix4x4 toWorld, Matrix4x4 toLocal,
            Func<float, float> f, Vector3 moveAfter)
        {
            var result = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                var p = toWorld.MultiplyPoint3x4(local[i]);
                // Height is rounded to 1/16 in world space before the move back, so two vertices
                // that f maps to the same height stay level.
                p.y = Round16(f(p.y));
                // moveAfter is taken off in world space, before the inverse matrix is applied.
                result[i] = toLocal.MultiplyPoint3x4(p - moveAfter);
            }
            return result;
        }

        // Frames beside positions. A y-scale is not a similarity transform,
        // so the normal's horizontal part is scaled by the local slope of f
        // and the direction goes through the inverse transpose. The tangent
        // moves as its own direction with its y scaled by the slope, and its
        // w component is copied unchanged.
        internal static void SquashFrames(GrowMesh d, Matrix4x4 toWorld, Matrix4x4 toLocal, Func<float, float> f)
        {
            if (d.N == null && d.T == null) return;
            // Normals go through inverse transposes: toWorld is undone by toLocal's transpose, and
            // toLocal by toWorld's transpose.
            var worldNormal = toLocal.transpose;
            var localNormal = toWorld.transpose;
            var n = d.N != null ? new Vector3[d.N.Length] : null;
            var t = d.T != null ? new Vector4[d.T.Length] : null;
            // Central difference 2 m above and below the vertex's height.
            const float step = 2f;
            for (int i = 0; i < d.V.Length; i++)
            {
                float y = toWorld.MultiplyPoint3x4(d.V[i]).y;
                // This is the slope of f, clamped at 0 so that a falling f never flips a frame.
                // For example, f(y) = 2y gives s = 2.
                float s = Mathf.Max(0f, (f(y + step) - f(y - step)) / (2f * step));
                if (n != null)
                {
                    var fromSlope = worldNormal.MultiplyVector(d.N[i]);
                    // Scaling the horizontal part of the normal by s matches scaling the height by
                    // 1/s; a steeper f makes the surface's normals turn more level.
                    var local = localNormal.MultiplyVector(new Vector3(s * fromSlope.x, fromSlope.y, s * fromSlope.z));
                    // A normal or tangent that collapses to zero keeps its input value instead of
                    // becoming NaN.
                    n[i] = local.sqrMagnitude > 1e-12f ? local.normalized : d.N[i];
                }
                if (t != null)
                {
                    var tg = d.T[i];
                    var world = toWorld.MultiplyVector(new Vector3(tg.x, tg.y, tg.z));
                    var local = toLocal.MultiplyVector(new Vector3(world.x, s * world.y, world.z));
                    t[i] = local.sqrMagnitude > 1e-12f ? (Vector4)local.normalized + new Vector4(0, 0, 0, tg.w) : tg;
                }
            }
            // Both arrays are replaced together. A channel that came in null stays null, because n
            // or t was never allocated.
            d.N = n;
            d.T = t;
        }

        // High-sea artefact resolution. Height only: vertices above `high`
        // lift by the delta; those between `low` and it stretch linearly by
        // (high - low + dH) / (high - low), which lands `high` at `high + dH`
        // and leaves `low` in place - delta_H 0 is no change at all.
        internal static Vector3[] TrunkCore(Vector3[] v, float low, float high, float dH)
        {
            float span = high - low;
            // This also catches NaN and an inverted band, returning an unchanged copy.
            if (!(span > 0f)) return (Vector3[])v.Clone();
            // The band keeps at least a tenth of its height. For example, a span of 10 with dH of
            // -20 clamps to -9 and gives a factor of 0.1.
            dH = Mathf.Max(dH, -0.9f * span);            // never invert the band
            // For example, low 0, high 10 and dH 5 give a factor of 1.5, so 10 maps to 15 and 4
            // maps to 6.
            float below = (span + dH) / span;
            var o = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                var p = v[i];
                if (p.y > high) p.y += dH;
                else if (p.y >= low) p.y = low + (p.y - low) * below;
                o[i] = p;
            }
            return o;
        }

        // Trunk band detection. Bin the vertices by y, measure each bin's
        // radius about its own centre, and keep the longest contiguous run
        // of bins within 1.5 times the tightest one.
        internal static bool TrunkBand(Vector3[] v, int bins, out float low, out float high)
        {
            low = high = 0f;
            // With fewer than 8 vertices or 4 bins, there is not enough to find a run of 3 bins.
            if (v == null || v.Length < 8 || bins < 4) return false;
            float min = float.MaxValue, max = float.MinValue;
            foreach (var p in v) { min = Mathf.Min(min, p.y); max = Mathf.Max(max, p.y); }
            float width = (max - min) / bins;
            // A flat mesh, or one with NaN heights, has no width and gives no band.
            if (!(width > 0f)) return false;
            var sum = new float[bins][];
            var count = new int[bins]; for (int b = 0; b < bins; b++) sum[b] = new float[2];
            foreach (var p in v)
            {
                // The top vertex would land in index bins, so it is clamped into the last bin.
                int b = Mathf.Min(bins - 1, (int)((p.y - min) / width));
                sum[b][0] += p.x; sum[b][1] += p.z; count[b]++;
            }
            var radius = new float[bins];
            int best = -1;
            for (int b = 0; b < bins; b++)
            {
                if (count[b] == 0) { radius[b] = float.NaN; continue; }
                var cx = sum[b][0] / count[b]; var cz = sum[b][1] / count[b];
                float acc = 0f;
                // A second pass over all the vertices gives O(bins * vertices) cost; the bin test
                // must match the one used above.
                foreach (var p in v)
                    if (Mathf.Min(bins - 1, (int)((p.y - min) / width)) == b)
                        acc = Mathf.Max(acc, (p.x - cx) * (p.x - cx) + (p.z - cz) * (p.z - cz));
                radius[b] = Mathf.Sqrt(acc);
                if (best < 0 || radius[b] < radius[best]) best = b;
            }
            // A margin of 1 mm lets bins that are about equal to the tightest one pass when its
            // radius is near zero.
            float limit = radius[best] * 1.5f + 0.001f;
            int k = -1, n = 0;
            for (int b = 0; b < bins;)
            {
                // An empty bin breaks a run just as a wide one does.
                if (float.IsNaN(radius[b]) || radius[b] > limit) { b++; continue; }
                int from = b; while (b < bins && !float.IsNaN(radius[b]) && radius[b] <= limit) b++;
                if (b - from > n) { k = from; n = b - from; }
            }
            // At least 3 bins are needed so that trimming one from each end leaves some band.
            if (n < 3) return false;
            // One bin shorter at each end of the run.
            low = min + (k + 1) * width;
            // For example, with min 0, width 1, k 2 and n 5, the band is 3 to 6.
            high = min + (k + n - 1) * width;
            return high > low;
        }

        // FNV-1a 32-bit over integers. Floats fold rounded to 1/16, enums as
        // their integer value, strings by their characters and length, and
        // anything else by the length of its text.
        internal static uint Print(params object[] parts)
        {
            uint h = 2166136261u;
            foreach (var part in parts)
            {
                switch (part)
                {
                    // null folds as -1, so it differs from an int 0 or a false.
                    case null: h = Fold(h, -1); break;
                    case int i: h = Fold(h, i); break;
                    case uint u: h = Fold(h, (int)u); break;
                    case bool b: h = Fold(h, b ? 1 : 0); break;
                    case float f: h = Fold(h, Mathf.RoundToInt(f * 16f)); break;
                    case double d: h = Fold(h, (int)Math.Round(d * 16.0)); break;
                    case long l:
                        // A long folds its low and high 32 bits as two separate values.
                        h = Fold(h, (int)l); h = Fold(h, (int)(l >> 32)); break;
                    case Enum e: h = Fold(h, Convert.ToInt32(e, CultureInfo.InvariantCulture)); break;
                    case Vector2 v: h = Fold(h, Mathf.RoundToInt(v.x * 16f)); h = Fold(h, Mathf.RoundToInt(v.y * 16f)); break;
                    case Vector3 v:
                        h = Fold(h, Mathf.RoundToInt(v.x * 16f));
                        h = Fold(h, Mathf.RoundToInt(v.y * 16f));
                        h = Fold(h, Mathf.RoundToInt(v.z * 16f));
                        break;
                    case string s:
                        foreach (char ch in s) h = Fold(h, ch);
                        h = Fold(h, s.Length);
                        break;
                    // Any other type only contributes the length of its text, so different values
                    // with the same length hash alike.
                    default: h = Fold(h, part.ToString().Length); break;
                }
            }
            return h;
        }
        /// <summary>
        /// FNV-1a folds the whole int at once, not byte by byte, so a print is only comparable with
        /// other prints from this Fold.
        /// </summary>
        private static uint Fold(uint h, int value) { return (h ^ (uint)value) * 16777619u; }

        // SummitScree's own mix, keyed per chain kind, slot and name.
        internal static uint SaltOf(ChainInstance place, string what)
        {
            // A null place is keyed as kind 0 and slot 0, and a null name as the empty string.
            return FinalAscentSummitScree.Mix(place == null ? 0u : (uint)place.Kind, (uint)(place?.Index ?? 0),
                (uint)FinalAscentGeneration.StableHash(what ?? ""));
        }

        internal static void LogPrint(ChainInstance place, string what, uint print)
        {
            // The slot is shown starting from 1, and the percent is padded to three digits.
            Plugin.Log.LogInfo($"{Tag} Grow {place.Kind} slot {place.Index + 1} p{place.Percent:000}: " +
                               $"{what} print {print:x8}");
        }

        internal static GrowMesh Transformed(GrowMesh src, Matrix4x4 m)
        {
            var pos = new Vector3[src.V.Length];
            for (int i = 0; i < src.V.Length; i++) pos[i] = m.MultiplyPoint3x4(src.V[i]);
            var normals = src.N == null ? null : new Vector3[src.N.Length];
            for (int i = 0; i < (src.N?.Length ?? 0); i++)
            {
                var v = m.MultiplyVector(src.N[i]);
                // A normal that transforms to zero is kept as zero instead of being normalised
                // into NaN.
                normals[i] = v.sqrMagnitude > 0f ? v.normalized : v;
            }
            // Colors, UVs, tangents and sub-mesh arrays are shared by reference with src; tangents
            // are not rotated by m.
            var o = new GrowMesh { V = pos, N = normals, C = src.C, U = src.U, T = src.T };
            o.Sub.AddRange(src.Sub);
            return o;
        }

        // ------------------------------------------------------------------
        // Mesh I/O between Unity meshes and GrowMesh. Per-vertex channels
        // whose length does not match the vertices are dropped.
        // ------------------------------------------------------------------
        internal static GrowMesh Read(Mesh mesh)
        {
            // A mesh that is not readable cannot give up its vertex data, so null tells callers to
            // leave the part alone.
            if (mesh == null || !mesh.isReadable) return null;
            var v = mesh.vertices;
            var normals = mesh.normals; var tangents = mesh.tangents; var colors = mesh.colors; var uvs = mesh.uv;
            var d = new GrowMesh
            {
                V = v,
                N = normals != null && normals.Length == v.Length ? normals : null,
                T = tangents != null && tangents.Length == v.Length ? tangents : null,
                C = colors != null && colors.Length == v.Length ? colors : null,
                U = uvs != null && uvs.Length == v.Length ? uvs : null,
            };
            for (int s = 0; s < mesh.subMeshCount; s++) d.Sub.Add(mesh.GetTriangles(s));
            return d;
        }

        // New meshes switch to 32-bit indices above 65000 vertices. Sub-meshes
        // with fewer than three indices are dropped; `kept` lists the ones kept.
        internal static Mesh ToMesh(GrowMesh d, string name, out int[] kept)
        {
            var ok = new List<int>();
            for (int s = 0; s < d.Sub.Count; s++) if (d.Sub[s].Length >= 3) ok.Add(s);
            kept = ok.ToArray();
            if (ok.Count == 0) return null;
            var sm = new Mesh { name = name };
            // The default 16-bit index format cannot address more than 65535 vertices.
            if (d.V.Length > 65000) sm.indexFormat = IndexFormat.UInt32;
            sm.vertices = d.V;
            if (d.N != null) sm.normals = d.N;
            if (d.C != null) sm.colors = d.C;
            if (d.U != null) sm.uv = d.U;
            sm.subMeshCount = ok.Count;
            // Sub-mesh s of the new mesh is source sub-mesh ok[s], so materials must be picked the
            // same way, as in Pick.
            for (int s = 0; s < ok.Count; s++) sm.SetTriangles(d.Sub[ok[s]], s, false);
            // Normals are recalculated only after the triangles are set, because they depend on
            // them.
            if (d.N == null) sm.RecalculateNormals();
            if (d.T != null) sm.tangents = d.T;
            else if (d.U != null) sm.RecalculateTangents();
            sm.RecalculateBounds();
            return sm;
        }

        // Every object this code makes is named with its "TFA_" prefix.
        internal static string WallName(string what, string name) { return "TFA_" + what + " Wall " + name; }

        // Cut a whole source part at height `planeY` in the space given by
        // `frame`'s local-to-world matrix. Each half is written to its own
        // mesh. Returns false when `source` is unreadable or the cut fails,
        // so the caller can leave the part whole.
        internal static bool Clip(Mesh source, Transform frame, float planeY, out Mesh low, out Mesh high, List<CutPoint> cuts = null)
        {
            low = high = null;
            var src = Read(source);
            // A null frame fails here too, before any cut is tried.
            if (src == null || frame == null || !ClipCore(src, frame.localToWorldMatrix, planeY, out var lowD, out var highD, cuts)) return false;
            low = lowD != null ? ToMesh(lowD, source.name + " low", out _) : null;
            high = highD != null ? ToMesh(highD, source.name + " high", out _) : null;
            return true;
        }

        // Cut one streamed chunk where it sits, in world space. `chunkMoves`
        // is the caller's choice of which half rises: the other half stays
        // on the chunk, which is hidden when the cut left nothing on that
        // side, and the half that moves is handed back as a new renderer -
        // under `lowParent` at the chunk's world transform when the low half
        // moves, beside the chunk otherwise. Returns null for a chunk that
        // is statically batched or unreadable, or when the cut fails.
        internal static ClipResult ClipChunk(MeshFilter chunk, float planeY, bool chunkMoves,
            Transform lowParent, List<CutPoint> cuts)
        {
            if (chunk == null || chunk.sharedMesh == null) return null;
            if (Batched(chunk))
            {
                Plugin.Log.LogWarning($"{Tag} Grow: chunk '{chunk.name}' is statically batched - not clipped.");
                return null;
            }
            var src = Read(chunk.sharedMesh);
            if (src == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow: chunk '{chunk.name}' is not readable - not clipped.");
                return null;
            }
            // The cut is done in world space with the chunk's own matrix, so a half stays in the
            // chunk's local space and keeps its transform.
            if (!ClipCore(src, chunk.transform.localToWorldMatrix, planeY, out var lowD, out var highD, cuts)) return null;

            var mr = chunk.GetComponent<MeshRenderer>();
            var mats = mr != null ? mr.sharedMaterials : new Material[0];
            var made = new ClipResult { LowTriangles = lowD?.Triangles ?? 0, HighTriangles = highD?.Triangles ?? 0 };
            made.Low = lowD != null ? ToMesh(lowD, chunk.sharedMesh.name + " low", out _) : null;
            made.High = highD != null ? ToMesh(highD, chunk.sharedMesh.name + " high", out _) : null;
            var stay = chunkMoves ? made.High : made.Low;
            var move = chunkMoves ? made.Low : made.High;
            // The staying half's materials are picked from its own GrowMesh sub-meshes, not from
            // the mesh that was built.
            var keep = chunkMoves ? highD : lowD;          // picks the staying half's materials
            var beside = chunkMoves ? lowD : highD;

            if (stay != null)
            {
                chunk.sharedMesh = stay;
                if (mr != null) mr.sharedMaterials = Pick(mats, keep);
            }
            else
            {
                // Nothing left on this side: hide the chunk.
                chunk.gameObject.SetActive(false);
            }

            if (move == null) return made;
            var o = new GameObject(WallName(chunkMoves ? "GrowLow" : "GrowHigh", chunk.name)) { layer = chunk.gameObject.layer };
            var structure = chunkMoves ? lowParent : chunk.transform.parent;
            o.transform.SetParent(structure, false);
            if (chunkMoves)
            {
                // Same world transform as the chunk, under the new parent.
                o.transform.SetPositionAndRotation(chunk.transform.position, chunk.transform.rotation);
                // The chunk's world scale is divided by the parent's so that the world scale
                // carries over; an axis where the parent scale is zero is left undivided.
                o.transform.localScale = Divide(chunk.transform.lossyScale, structure != null ? structure.lossyScale : Vector3.one);
            }
            else
            {
                o.transform.localPosition = chunk.transform.localPosition;
                o.transform.localRotation = chunk.transform.localRotation;
                o.transform.localScale = chunk.transform.localScale;
            }
            o.transform.SetAsLastSibling();
            o.AddComponent<MeshFilter>().sharedMesh = move;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterials = Pick(mats, beside);
            if (mr != null) { r.shadowCastingMode = mr.shadowCastingMode; r.receiveShadows = mr.receiveShadows; }
            made.Made = o;
            return made;
        }

        private static bool Batched(MeshFilter filter)
        {
            var mr = filter != null ? filter.GetComponent<MeshRenderer>() : null;
            return mr != null && mr.isPartOfStaticBatch;
        }

        private static Material[] Pick(Material[] materials, GrowMesh piece)
        {
            // With one material or none, the list is returned whole: every kept sub-mesh shares
            // it.
            if (piece == null || materials == null || materials.Length <= 1) return materials;
            var o = new List<Material>();
            for (int s = 0; s < piece.Sub.Count; s++)
                if (piece.Sub[s].Length >= 3 && s < materials.Length) o.Add(materials[s]);
            return o.ToArray();            // pair-for-pair with ToMesh's kept sub-meshes
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x != 0 ? a.x / b.x : a.x, b.y != 0 ? a.y / b.y : a.y, b.z != 0 ? a.z / b.z : a.z);
        }

        // Walls over cut-chain contours.

        internal static Contour ContourOf(List<CutPoint> cuts, float planeY)
        {
            // The points a clip reported where its cut ran.
            return ChainCore(cuts ?? new List<CutPoint>(), planeY, ChainTolerance);
        }

        // A mesh entry's cut outline, measured from the pieces: the open
        // boundary edges of clipped pieces lying at the cut height (within
        // 1 mm) are the cut itself.
        internal static Contour ContourOf(IList<MeshFilter> pieces, float planeY)
        {
            var pts = new List<CutPoint>();
            foreach (var f in pieces)
            {
                var d = f != null ? Read(f.sharedMesh) : null;
                if (d == null) continue;
                var m = f.transform.localToWorldMatrix;
                var w = new Vector3[d.V.Length];
                for (int i = 0; i < w.Length; i++) w[i] = m.MultiplyPoint3x4(d.V[i]);
                var edges = new Dictionary<long, int>();
                foreach (var s in d.Sub)
                    for (int t = 0; t + 2 < s.Length; t += 3)
                        for (int e = 0; e < 3; e++)
                        {
                            int a = s[t + e], b = s[t + (e + 1) % 3];
                            // The key is built from the lower index first, so both windings of an
                            // edge fall under one key.
                            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                            edges.TryGetValue(key, out int n); edges[key] = n + 1;
                        }
                foreach (var kv in edges)
                {
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffffL);
                    // A shared triangle edge counts twice, so count 1 is the boundary.
                    if (kv.Value != 1 || Mathf.Abs(w[a].y - planeY) > 0.001f || Mathf.Abs(w[b].y - planeY) > 0.001f) continue;
                    pts.Add(PointOf(d, m, w, a, planeY));
                    // Each boundary edge adds both of its ends, so shared corners appear twice;
                    // ChainCore receives the duplicates.
                    pts.Add(PointOf(d, m, w, b, planeY));
                }
            }
            return ContourOf(pts, planeY);
        }

        private static CutPoint PointOf(GrowMesh d, Matrix4x4 m, Vector3[] w, int i, float planeY)
        {
            var n = d.N != null ? m.MultiplyVector(d.N[i]) : Vector3.zero;
            return new CutPoint
            {
                P = new Vector3(w[i].x, planeY, w[i].z),
                N = n.sqrMagnitude > 0 ? n.normalized : n,
                C = d.C != null ? d.C[i] : Color.white,
                U = d.U != null ? d.U[i] : Vector2.zero,
            };
        }

        internal static List<GameObject> Ribbon(Contour bottom, float dH, Transform parent, RibbonStyle style, uint salt)
        { return Ribbon(bottom, dH, parent, style, salt, out _, out _); }

        // The counted form: the print and the triangle total ride out with
        // the pieces, and the grid is returned too, so callers log and reuse
        // what was actually built.
        internal static List<GameObject> Ribbon(Contour bottom, float dH, Transform parent,
            RibbonStyle style, uint salt, out uint print, out int triangles)
        { return Ribbon(bottom, dH, parent, style, salt, out print, out triangles, out _); }

        internal static List<GameObject> Ribbon(Contour bottom, float dH, Transform parent,
            RibbonStyle style, uint salt, out uint print, out int triangles, out RibbonGrid grid)
        {
            var made = new List<GameObject>();
            print = 0; triangles = 0; grid = RibbonCore(bottom?.Main, dH, style, salt);
            // A null parent still leaves grid set, so the caller can see what would have been
            // built.
            if (grid == null || parent == null) return made;
            print = PrintOf(grid);
            var w2l = parent.worldToLocalMatrix;
            foreach (var kv in RibbonPieces(grid))
            {
                // Ribbon geometry is built in world space and moved into the parent's space before
                // it becomes a mesh.
                var d = Transformed(kv.Value, w2l);
                var sm = ToMesh(d, WallName("Ribbon", kv.Key), out _);
                if (sm == null) continue;
                triangles += d.Triangles;
                made.Add(Lay(WallName("Ribbon", kv.Key), sm, parent, style));
            }
            return made;
        }

        internal static GameObject Zipper(Contour a, Contour b, Vector3 shiftB, Transform parent, RibbonStyle style, string name = "0")
        {
            var d = ZipperCore(a?.Main, b?.Main, shiftB);
            if (d == null || parent == null) return null;
            var sm = ToMesh(Transformed(d, parent.worldToLocalMatrix), WallName("Zipper", name), out _);
            return sm != null ? Lay(WallName("Zipper", name), sm, parent, style) : null;
        }

        private static GameObject Lay(string name, Mesh mesh, Transform parent, RibbonStyle style)
        {
            style = style ?? new RibbonStyle();
            // Only the first style material is used, to match the single sub-mesh of a ribbon or
            // zipper.
            var o = new GameObject(name) { layer = TerrainLayer };
            o.transform.SetParent(parent, false);
            o.transform.SetAsLastSibling();
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>();
            var materials = style.Materials != null && style.Materials.Length > 0
                ? new[] { style.Materials[0] } : new Material[0];
            r.sharedMaterials = materials;
            r.shadowCastingMode = style.Shadows;
            r.receiveShadows = style.ReceiveShadows;
            if (style.Colliders) ColliderFor(o.transform, mesh, materials, style.Physics);
            return o;
        }

        internal static GameObject ColliderFor(Transform near, Mesh mesh, Material[] materials, PhysicsMaterial physics)
        {
            if (near == null || mesh == null) return null;
            var o = new GameObject(WallName("Col", near.name)) { layer = TerrainLayer };
            // The collider sits as a sibling of near with near's local transform, so it lines up
            // with near's mesh.
            o.transform.SetParent(near.parent, false);
            o.transform.localPosition = near.localPosition;
            o.transform.localRotation = near.localRotation;
            o.transform.localScale = near.localScale;
            o.transform.SetAsLastSibling();
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var c = o.AddComponent<MeshCollider>();
            // A non-convex collider keeps the exact terrain shape; Unity only lets such a collider
            // be static or kinematic.
            c.convex = false;
            c.sharedMaterial = physics;
            c.sharedMesh = mesh;
            Renderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterials = materials ?? new Material[0];
            // The renderer stays disabled; it only carries the materials beside the collider.
            r.enabled = false;
            // Colliders are recorded against near, so they can later be found from the object they
            // shadow.
            if (!Colliders.TryGetValue(near, out var list)) Colliders[near] = list = new List<GameObject>();
            list.Add(o);
            // If near is inactive, the collider starts inactive too, so a hidden chunk has no
            // collision.
            if (!near.gameObject.activeSelf) o.SetActive(false);
            return o;
        }
    }

}
