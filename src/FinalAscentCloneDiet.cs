using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Keeps the standalone clone slim by stripping two kinds of authoring-time
    /// data that would otherwise ride along in a transplanted clone:
    ///
    /// 1. GRASS. Each chunk carries a list of grass points. The lists are emptied
    ///    on the source before copying and restored afterwards, so they are never
    ///    copied; the grass renderer and chunk components are then removed from
    ///    the clone.
    ///
    /// 2. EDITOR GIZMOS. LazyGizmo components under the copy holder are removed.
    /// </summary>
    internal static class FinalAscentCloneDiet
    {
        private const string Tag = "[FinalAscent]";
        private const int GrassPointBytes = 28;

        private static readonly List<GrassPoint> NoPoints = new List<GrassPoint>(0);

        private static int _grassChunks;
        private static long _grassBytes;
        private static readonly Stopwatch GrassClock = new Stopwatch();

        internal static void Reset()
        {
            _grassChunks = 0;
            _grassBytes = 0;
            GrassClock.Reset();
        }

        internal static List<(GrassChunk chunk, List<GrassPoint> points)> EmptyGrass(GameObject source)
        {
            // Start/Stop accumulates across sources until Reset, timing only the grass work.
            GrassClock.Start();
            GrassChunk[] chunks = source.GetComponentsInChildren<GrassChunk>(true);
            var stash = new List<(GrassChunk, List<GrassPoint>)>(chunks.Length);
            foreach (GrassChunk chunk in chunks)
            {
                // The stash keeps the original list reference, so RestoreGrass can put back the
                // same list; every EmptyGrass call needs a matching RestoreGrass, or the source
                // keeps empty grass.
                stash.Add((chunk, chunk.GrassPoints));
                chunk.GrassPoints = NoPoints;
            }
            GrassClock.Stop();
            return stash;
        }

        internal static void RestoreGrass(List<(GrassChunk chunk, List<GrassPoint> points)> stash)
        {
            if (stash == null) return;
            foreach ((GrassChunk chunk, List<GrassPoint> points) in stash)
            {
                // Unity's null check is also true for chunks destroyed since emptying, so those
                // are skipped.
                if (chunk != null) chunk.GrassPoints = points;
            }
        }

        internal static void StripGrass(GameObject clone, List<(GrassChunk chunk, List<GrassPoint> points)> stash)
        {
            if (stash.Count == 0) return;  // no grass in this source chunk

            GrassClock.Start();
            long specimens = 0;
            // Null point lists count as zero.
            foreach ((_, List<GrassPoint> points) in stash) specimens += points?.Count ?? 0;

            // Renderers first, then the chunks.
            foreach (GrassRenderer renderer in clone.GetComponentsInChildren<GrassRenderer>(true))
            {
                Object.DestroyImmediate(renderer);
            }
            foreach (GrassChunk chunk in clone.GetComponentsInChildren<GrassChunk>(true))
            {
                Object.DestroyImmediate(chunk);
            }

            _grassChunks += stash.Count;
            // Estimate at 28 bytes per point: 100,000 points give 2,800,000 bytes, which the log
            // shows as 2 MB after integer division.
            _grassBytes += specimens * GrassPointBytes;
            GrassClock.Stop();
        }

        internal static int StripGizmos()
        {
            Transform holder = FinalAscentBuilder.CopyHolder;

            if (_grassChunks > 0)
            {
                Plugin.Log.LogInfo($"{Tag} Clone diet: {_grassChunks} grass chunks not copied "
                    + $"(~{_grassBytes / (1024 * 1024)} MB) in {GrassClock.ElapsedMilliseconds} ms.");
            }
            // Counters and clock are cleared even when there is no holder, so the next build's
            // summary starts from zero.
            Reset();

            if (holder == null) return 0;

            Stopwatch sw = Stopwatch.StartNew();
            // Inactive children are included, so disabled gizmos are removed too.
            LazyGizmo[] gizmos = holder.GetComponentsInChildren<LazyGizmo>(true);
            foreach (LazyGizmo gizmo in gizmos)
            {
                Object.DestroyImmediate(gizmo);
            }

            Plugin.Log.LogInfo($"{Tag} Clone diet: {gizmos.Length} editor gizmos removed in {sw.ElapsedMilliseconds} ms.");
            return gizmos.Length;
        }
    }
}
