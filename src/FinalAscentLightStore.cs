/*
 * Stores a baked light map as a ".light" file beside the current map cache file, and reads it back
 * so the caller can skip a bake. There are two layouts: a single volume at revision 2, written by
 * Save and Write and read by TryInstall, and a region list at revision 3, built by PackRegion,
 * written by SaveRegions and read by LoadRegions, with Peek, IsRegionFile, StoredSpacing and
 * RegionsProblem inspecting it. Both start with a text head of key=value lines between the Magic
 * line and End, followed by deflate slices of at most Segment raw bytes whose packed sizes the
 * head lists. Writes run on background tasks through a temporary file, and every read, write and
 * delete of the file takes the FileGate lock. A false return from a reader tells the caller to
 * bake; files whose head or length do not add up are deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Peak;
using CompressionLevel = System.IO.Compression.CompressionLevel;

namespace TrueFinalAscent
{
    // The light map beside its mountain.
    //
    // A file whose head cannot be read or whose length differs from its head is
    // deleted and the caller bakes.
    internal static class FinalAscentLightStore
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Head rejects any file whose first line is not exactly this, so changing it makes every
        /// stored file unreadable.
        /// </summary>
        private const string Magic = "TFALight 1";
        /// <summary>
        /// Marks the end of the head; the byte after its newline is the start of the first packed
        /// slice.
        /// </summary>
        private const string End = "--";
        /// <summary>
        /// TryInstall accepts a single-volume file only when its rev equals this; a file without
        /// rev is read as revision 1.
        /// </summary>
        private const string Revision = "2";
        // Revision 3 holds the light by clip region.
        private const string RegionRevision = "3";
        // Deflate cannot index into a stream and one array is capped: cut larger
        // volumes into pieces, pack them in parallel, unpack each over its slice
        // of the destination array.
        private const int Segment = 8 << 20;
        /// <summary>
        /// Caps the threads packing or unpacking at once; each worker reuses one buffer of Segment
        /// bytes, so at most four such buffers are live together.
        /// </summary>
        private const int Workers = 4;

        // Beside the map cache's file for this mountain.
        private static string PathFor(string mapFile)
            => string.IsNullOrEmpty(mapFile) ? null : Path.ChangeExtension(mapFile, ".light");

        /// <summary>
        /// Only checks that the file exists without reading its head, so a file in either layout,
        /// current or stale, counts as available.
        /// </summary>
        internal static bool Available()
        { string file = PathFor(FinalAscentMapCache.CurrentFile); return file != null && File.Exists(file); }

        internal static void Save(LightVolume volume, string how)
        {
            string file = PathFor(FinalAscentMapCache.CurrentFile);
            if (file == null) { Plugin.Detail($"{Tag} Light map not saved - this map is not in the map cache."); return; }
            Texture3D texture = volume != null ? volume.lightMapData.Uncompressed : null;
            // Returns without logging when there is no volume, no uncompressed texture, or the
            // texture's pixels cannot be read on the CPU.
            if (texture == null || !texture.isReadable) return;

            long bytes = FinalAscentLightBudget.MapBytes(volume.gridRes);
            // Managed and native arrays are indexed by int, so a map past int.MaxValue bytes
            // cannot be held in one array and is not saved.
            if (bytes > int.MaxValue) { Plugin.Log.LogWarning($"{Tag} Light map not saved: {bytes / (1024 * 1024)} MB do not fit one array."); return; }

            // GetPixelData is a view of the texture's own memory; the persistent copy belongs to
            // the background task, which disposes it in its finally.
            NativeArray<byte> pixels = texture.GetPixelData<byte>(0);
            NativeArray<byte> raw = new NativeArray<byte>(pixels.Length, Allocator.Persistent);
            raw.CopyFrom(pixels);

            // The head carries no segment or sizes keys yet, because packed sizes are only known
            // after compression; Write appends them. Floats use "R" so they parse back to the same
            // value.
            string head = Magic + "\n"
                + "res=" + Join((int)volume.gridRes.x, (int)volume.gridRes.y, (int)volume.gridRes.z) + "\n"
                + "offset=" + Join(volume.gridOffset) + "\n"
                + "center=" + Join(volume.gridCenter) + "\n"
                + "spacing=" + volume.raySpacing.ToString("R", CultureInfo.InvariantCulture) + "\n"
                + "how=" + how + "\n"
                + "rev=" + Revision + "\n"
                + "raw=" + raw.Length.ToString(CultureInfo.InvariantCulture) + "\n";

            // Detached: the volume is already rendering and the file is only read
            // back over a later bake.
            Task.Run(() =>
            {
                try
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    // Blocks this worker for the whole compress and write; the returned size is
                    // head plus packed bytes.
                    long stored = Write(file, head, raw);
                    Plugin.Log.LogInfo(
                        $"{Tag} Light map saved: {raw.Length / (1024 * 1024)} MB -> {stored / (1024 * 1024)} MB " +
                        $"in {clock.Elapsed.TotalSeconds:F1}s ({Path.GetFileName(file)}).");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Light map not saved: {e.Message}"); }
                finally { raw.Dispose(); }
            });
        }

        private static long Write(string path, string head, NativeArray<byte> raw)
        {
            // Ceiling division: a 20 MiB map gives (20,971,520 + 8,388,607) / 8,388,608 = 3
            // slices, the last one 4 MiB.
            int segments = (int)((raw.Length + Segment - 1L) / Segment);
            byte[][] packed = new byte[segments][];

            // The localInit buffer is reused by each worker across slices; results go into
            // packed[i] by index, so the file keeps slice order however the workers finish.
            Parallel.For(0, segments, new ParallelOptions { MaxDegreeOfParallelism = Workers },
                () => new byte[Segment],
                (i, state, buffer) =>
                {
                    int offset = i * Segment;
                    int count = (int)Math.Min(Segment, raw.Length - offset);
                    // DeflateStream writes from a managed array, so each slice is first copied out
                    // of native memory into the worker's buffer.
                    NativeArray<byte>.Copy(raw, offset, buffer, 0, count);

                    using MemoryStream stream = new MemoryStream();
                    // Disposing the deflate stream flushes its final block into the memory stream;
                    // leaveOpen keeps that stream for ToArray.
                    using (DeflateStream deflate = new DeflateStream(stream, CompressionLevel.Fastest, true))
                        deflate.Write(buffer, 0, count);
                    packed[i] = stream.ToArray();
                    return buffer;
                },
                buffer => { });

            StringBuilder sizes = new StringBuilder();
            // Comma-separated packed sizes in slice order; TryInstall recovers each slice's start
            // by adding them up from the end of the head.
            for (int i = 0; i < segments; i++) sizes.Append(i > 0 ? "," : "").Append(packed[i].Length.ToString(CultureInfo.InvariantCulture));
            byte[] headBytes = System.Text.Encoding.UTF8.GetBytes(
                head + "segment=" + Segment.ToString(CultureInfo.InvariantCulture) + "\nsizes=" + sizes + "\n" + End + "\n");

            // Through a temporary and replacing in one step, so a half written
            // file is never read.
            string temp = path + ".tmp";
            long size = headBytes.Length;
            // Deleting the old file and moving the temporary one in happen under FileGate, so a
            // reader in this class sees either the old file or the complete new one. File.Move
            // throws if the target exists, hence the delete first.
            lock (FileGate)
            {
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    output.Write(headBytes, 0, headBytes.Length);
                    foreach (byte[] part in packed) { output.Write(part, 0, part.Length); size += part.Length; }
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            return size;
        }

        /// <summary>
        /// For a file without rev, decides whether it may hold an outdated bake: true only when the
        /// chain is active, the head says "gpu", and at least one chain instance passes IsMid.
        /// </summary>
        private static bool SeaCouldBeBaked(Dictionary<string, string> head)
        {
            if (!FinalAscentChain.Active || !head.TryGetValue("how", out string how) || how != "gpu")
                return false;
            foreach (ChainInstance instance in FinalAscentChain.Instances)
                if (FinalAscentShoreMid.IsMid(instance)) return true;
            return false;
        }

        // The volume must already describe this grid - the mountain built it the
        // same way it would for a real bake a moment later. False means bake.
        internal static bool TryInstall(LightVolume volume)
        {
            string file = PathFor(FinalAscentMapCache.CurrentFile);
            if (file == null || !File.Exists(file) || volume == null) return false;

            Stopwatch clock = Stopwatch.StartNew();
            NativeArray<byte> raw = default;
            try
            {
                byte[] all;
                // The whole file is read under FileGate so a concurrent Write cannot replace it
                // halfway through the read.
                lock (FileGate) all = File.ReadAllBytes(file);
                Dictionary<string, string> head = Head(all, out int body);
                if (head == null) { Drop(file, "header unreadable"); return false; }

                head.TryGetValue("rev", out string rev);
                if (rev == RegionRevision) return false;    // another loader decides what this is
                // With rev "2" the file is used; with rev "1" or "4" it is baked over; with no rev
                // it is baked over only if SeaCouldBeBaked says so.
                if (rev != null ? rev != Revision : SeaCouldBeBaked(head))
                { Plugin.Log.LogInfo($"{Tag} Stored light map is from bake revision {rev ?? "1"} (now {Revision}) - baking instead."); return false; }

                int3 res = Ints(head, "res");
                Vector3 offset = Vec(head, "offset"), center = Vec(head, "center");
                float spacing = float.Parse(head["spacing"], CultureInfo.InvariantCulture);
                // Resolution must match exactly, offset within 0.01 units (squared distance
                // 0.0001) and spacing within 0.0001; the stored center is not compared and is
                // taken as stored.
                if (res.x != volume.gridRes.x || res.y != volume.gridRes.y || res.z != volume.gridRes.z
                    || (offset - volume.gridOffset).sqrMagnitude > 0.0001f || Mathf.Abs(spacing - volume.raySpacing) > 0.0001f)
                { Plugin.Log.LogInfo($"{Tag} Stored light map does not fit the grid ({res.x}x{res.y}x{res.z} vs {volume.gridRes.x}x{volume.gridRes.y}x{volume.gridRes.z}) - baking instead."); return false; }

                long total = long.Parse(head["raw"], CultureInfo.InvariantCulture);
                int segment = int.Parse(head["segment"], CultureInfo.InvariantCulture);
                string[] parts = head["sizes"].Split(',');
                int[] starts = new int[parts.Length], sizes = new int[parts.Length];
                long start = body;
                // Slice starts are offsets into the file bytes: with body 200 and sizes 50,30 the
                // starts are 200 and 250, and start ends at 280.
                for (int i = 0; i < parts.Length; i++) { sizes[i] = int.Parse(parts[i], CultureInfo.InvariantCulture); starts[i] = (int)start; start += sizes[i]; }
                // The slices must end exactly at the file's end, and raw must equal cells times
                // bytes per pixel; otherwise the file is deleted rather than partly trusted.
                if (start != all.Length || total > int.MaxValue
                    || total != (long)res.x * res.y * res.z * CompressableLightMap.UncompressedBytesPerPixel)
                { Drop(file, "length mismatch"); return false; }

                int length = (int)total;
                raw = new NativeArray<byte>(length, Allocator.Persistent);
                // A copy of the NativeArray struct that shares raw's memory, so the parallel body
                // writes straight into raw.
                NativeArray<byte> target = raw;
                int bad = 0;
                Parallel.For(0, sizes.Length, new ParallelOptions { MaxDegreeOfParallelism = Workers },
                    () => new byte[segment],
                    (i, state, buffer) =>
                    {
                        // Every slice but the last is full: 20 MiB with 8 MiB slices gives want =
                        // 8 MiB, 8 MiB and 4 MiB for i = 0, 1 and 2.
                        int want = (int)Math.Min(segment, length - (long)i * segment);
                        int read = 0;
                        using (MemoryStream stream = new MemoryStream(all, starts[i], sizes[i], false))
                        using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Decompress))
                            while (read < want)
                            {
                                int n = deflate.Read(buffer, read, want - read);
                                if (n <= 0) break;
                                read += n;
                            }
                        // A slice that inflates short is counted and skipped; the other slices
                        // still run, and the count decides afterwards.
                        if (read != want) { Interlocked.Increment(ref bad); return buffer; }
                        NativeArray<byte>.Copy(buffer, 0, target, i * segment, want);
                        return buffer;
                    },
                    buffer => { });

                if (bad > 0) { Drop(file, $"{bad} segments damaged"); return false; }

                // ARGBHalf is four half floats, eight bytes per pixel, matching the layout
                // PackRegion reads alpha from.
                volume.lightMapData = new CompressableLightMap(raw, RenderTextureFormat.ARGBHalf, res, offset, center);
                // Called by name through reflection; if no such method is found the
                // null-conditional skips the call.
                AccessTools.Method(typeof(LightVolume), "SetShaderVars")?.Invoke(volume, null);
                Plugin.Log.LogInfo(
                    $"{Tag} Light map installed from the map cache ({head["how"]} bake, " +
                    $"{all.Length / (1024 * 1024)} MB -> {length / (1024 * 1024)} MB) in {clock.Elapsed.TotalSeconds:F1}s - no bake needed.");
                return true;
            }
            catch (Exception e)
            {
                // Missing head keys, number parse errors and deflate exceptions all land here; the
                // file is kept and the caller bakes.
                Plugin.Log.LogWarning($"{Tag} Stored light map unreadable ({e.Message}) - baking instead.");
                return false;
            }
            finally
            {
                // Runs on every exit path, including the successful one.
                if (raw.IsCreated) raw.Dispose();
            }
        }

        /// <summary>
        /// Logs before deleting; a failed delete is swallowed so discarding never throws.
        /// </summary>
        private static void Drop(string path, string why)
        {
            Plugin.Log.LogWarning($"{Tag} Stored light map discarded ({why}): {Path.GetFileName(path)}.");
            try { lock (FileGate) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>
        /// Lets other code size work by the same slice length the files use.
        /// </summary>
        internal static int SegmentBytes => Segment;

        // Only the head of the stored file, or null.
        internal static Dictionary<string, string> Peek()
        {
            string file = PathFor(FinalAscentMapCache.CurrentFile);
            if (file == null || !File.Exists(file)) return null;
            try
            {
                byte[] start;
                lock (FileGate)
                    using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Reads at most 64 KiB, the same limit Head scans, so a head that fits for
                        // Head also fits here.
                        int want = (int)Math.Min(input.Length, 65536L);
                        start = new byte[want];
                        int read = 0;
                        while (read < want)
                        {
                            int n = input.Read(start, read, want - read);
                            if (n <= 0) break;
                            read += n;
                        }
                    }
                // Only the keys are wanted; the body offset is thrown away.
                return Head(start, out _);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Region files are recognised by rev alone; TryInstall leaves these alone and LoadRegions
        /// reads only these.
        /// </summary>
        internal static bool IsRegionFile(Dictionary<string, string> head)
            => head != null && head.TryGetValue("rev", out string rev) && rev == RegionRevision;

        // ---- regions ------------------------------------------------------

        internal static float StoredSpacing(Dictionary<string, string> head)
        {
            // Returns 0 for a non-region file, a missing or unparsable region count, or when no
            // region qualifies.
            if (!IsRegionFile(head) || !head.TryGetValue("regions", out string n) || !int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out int regions)) return 0f;
            for (int i = 0; i < regions; i++)
                if (ParseRegion(head, i, out FinalAscentLightRegion r, out _, out _) == null && !r.Fine) return r.Spacing;
            return 0f;
        }

        // One region, packed: the colour as baked and one opacity byte per cell,
        // taken from the half-float alpha of each eight-byte pixel.
        internal static void PackRegion(FinalAscentLightRegion r, byte[] raw)
        {
            // raw must hold at least eight bytes per cell, one half-float RGBA pixel each.
            int n = (int)r.Cells;
            byte[] opacity = new byte[n];
            for (int i = 0; i < n; i++)
            {
                // Bytes 6 and 7 of a pixel are its fourth half float, alpha, in little-endian
                // order.
                int b = i * 8 + 6;
                float a = math.f16tof32(raw[b] | ((uint)raw[b + 1] << 8));
                // Alpha 1.0 gives 255, 0.2 gives 51, and anything above 1 or below 0 is clamped
                // into 0..255.
                opacity[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255);
            }
            // Both planes are deflated in Segment-sized slices; Opacity keeps the unpacked plane
            // so it is usable without inflating.
            System.ArraySegment<byte>[] rgba = Deflate(raw), packed = Deflate(opacity);
            r.Opacity = opacity; r.Alpha = packed; r.Rgba = rgba;
        }

        private static System.ArraySegment<byte>[] Deflate(byte[] raw)
        {
            // Same slice count as Write, but packed one after another on the calling thread.
            int count = (int)((raw.Length + Segment - 1L) / Segment);
            System.ArraySegment<byte>[] packed = new System.ArraySegment<byte>[count];
            for (int i = 0; i < count; i++)
            {
                int start = i * Segment, n = Math.Min(Segment, raw.Length - start);
                using (MemoryStream stream = new MemoryStream())
                {
                    using (DeflateStream deflate = new DeflateStream(stream, CompressionLevel.Fastest, true)) deflate.Write(raw, start, n);
                    // Each segment covers the whole array ToArray returned.
                    packed[i] = new System.ArraySegment<byte>(stream.ToArray());
                }
            }
            return packed;
        }

        /// <summary>
        /// Inflates one slice into into[at..at+want]; true only if the stream yielded exactly want
        /// bytes before ending.
        /// </summary>
        internal static bool Inflate(System.ArraySegment<byte> packed, byte[] into, int at, int want)
        {
            int read = 0;
            using (MemoryStream input = new MemoryStream(packed.Array, packed.Offset, packed.Count, false))
            using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
                while (read < want) { int n = deflate.Read(into, at + read, want - read); if (n <= 0) break; read += n; }
            return read == want;
        }

        /// <summary>
        /// Takes the map file explicitly rather than the current map cache file.
        /// </summary>
        internal static void SaveRegions(IList<FinalAscentLightRegion> regions, string how, string mapFile)
        {
            string file = PathFor(mapFile);
            if (file == null) { Plugin.Detail($"{Tag} Light regions not saved - this map is not in the map cache."); return; }

            StringBuilder head = new StringBuilder();
            // Unlike the single-volume head there is no res, offset or raw key; each region
            // describes its own grid on its own line.
            head.Append(Magic).Append('\n')
                .Append("how=").Append(how).Append('\n')
                .Append("rev=").Append(RegionRevision).Append('\n')
                .Append("segment=").Append(Segment.ToString(CultureInfo.InvariantCulture)).Append('\n')
                .Append("regions=").Append(regions.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            List<System.ArraySegment<byte>> body = new List<System.ArraySegment<byte>>();
            long raw = 0;
            for (int i = 0; i < regions.Count; i++)
            {
                FinalAscentLightRegion r = regions[i];
                // One region without data cancels the whole save, so a region file never lists a
                // partial set.
                if (!r.Ready || r.Alpha == null) { Plugin.Log.LogWarning($"{Tag} Light regions not saved: region {r.Key} has no data."); return; }
                // Eight '|'-separated fields: block, kind, fine flag, spacing, cell, resolution,
                // RGBA slice sizes and alpha slice sizes, in the order ParseRegion reads them
                // back.
                head.Append("region.").Append(i.ToString(CultureInfo.InvariantCulture)).Append('=')
                    .Append(r.Block.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(((byte)r.Kind).ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(r.Fine ? '1' : '0').Append('|')
                    .Append(r.Spacing.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                    .Append(Join(r.Cell.x, r.Cell.y, r.Cell.z)).Append('|')
                    .Append(Join(r.Res.x, r.Res.y, r.Res.z)).Append('|')
                    .Append(Sizes(r.Rgba)).Append('|').Append(Sizes(r.Alpha)).Append('\n');
                // The body is each region's RGBA slices then its alpha slices, region by region,
                // the order Views walks in LoadRegions.
                body.AddRange(r.Rgba); body.AddRange(r.Alpha);
                raw += r.RawBytes;
            }
            head.Append(End).Append('\n');
            byte[] headBytes = System.Text.Encoding.UTF8.GetBytes(head.ToString());
            int count = regions.Count;

            // Only the finished head bytes, the slice list and counts are captured; the slice
            // arrays are written as they stand when the task runs.
            Task.Run(() =>
            {
                try
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    string temp = file + ".tmp"; long size = headBytes.Length;
                    lock (FileGate)
                    {
                        using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                        {
                            output.Write(headBytes, 0, headBytes.Length);
                            foreach (System.ArraySegment<byte> part in body) { output.Write(part.Array, part.Offset, part.Count); size += part.Count; }
                        }
                        // Same temporary-file swap under FileGate as Write.
                        if (File.Exists(file)) File.Delete(file);
                        File.Move(temp, file);
                    }
                    Plugin.Log.LogInfo($"{Tag} Light regions saved: {count} regions, {raw / (1024 * 1024)} MB raw -> {size / (1024 * 1024)} MB in {clock.Elapsed.TotalSeconds:F1}s ({Path.GetFileName(file)}).");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Light regions not saved: {e.Message}"); }
            });
        }

        private static string Sizes(System.ArraySegment<byte>[] parts)
        {
            StringBuilder sizes = new StringBuilder();
            // Sizes are joined with ';' because ',' and '|' already separate other fields of the
            // region line.
            for (int i = 0; i < parts.Length; i++) sizes.Append(i > 0 ? ";" : "").Append(parts[i].Count.ToString(CultureInfo.InvariantCulture));
            return sizes.ToString();
        }

        // The header plus everything that must agree with the file's length. null
        // is fine; otherwise the string says why the region cannot come from here.
        private static string ParseRegion(Dictionary<string, string> head, int i, out FinalAscentLightRegion region,
            out long[] rgba, out long[] alpha)
        {
            // Outputs are cleared first, so a failure returns null arrays and a null or partly
            // checked region.
            region = null; rgba = null; alpha = null;
            if (!head.TryGetValue("region." + i.ToString(CultureInfo.InvariantCulture), out string value)) return "region missing";
            try
            {
                string[] f = value.Split('|');
                // Too few or too many fields, for example a '|' inside a field, makes the line
                // unusable.
                if (f.Length != 8) return "region line incomplete";
                string[] cell = f[4].Split(','), res = f[5].Split(',');
                region = new FinalAscentLightRegion
                {
                    Block = int.Parse(f[0], CultureInfo.InvariantCulture),
                    Kind = (ChainKind)(byte)int.Parse(f[1], CultureInfo.InvariantCulture),
                    Fine = f[2] == "1",
                    Spacing = float.Parse(f[3], CultureInfo.InvariantCulture),
                    Cell = new int3(int.Parse(cell[0], CultureInfo.InvariantCulture), int.Parse(cell[1], CultureInfo.InvariantCulture), int.Parse(cell[2], CultureInfo.InvariantCulture)),
                    Res = new int3(int.Parse(res[0], CultureInfo.InvariantCulture), int.Parse(res[1], CultureInfo.InvariantCulture), int.Parse(res[2], CultureInfo.InvariantCulture)),
                };
                // Written as !(Spacing > 0) so NaN fails too.
                if (!(region.Spacing > 0f) || region.Spacing >= 1000f) return "implausible grid spacing";
                if (region.Res.x < 1 || region.Res.y < 1 || region.Res.z < 1 || region.Res.x > 4096 || region.Res.y > 4096 || region.Res.z > 4096 || region.RawBytes > int.MaxValue) return "implausible grid";
                rgba = Longs(f[6]); alpha = Longs(f[7]);
                // Exactly one slice per 8 MB of the region's own grid, packed or raw.
                if (rgba == null || alpha == null || rgba.Length != (region.RawBytes + Segment - 1) / Segment || alpha.Length != (region.Cells + Segment - 1) / Segment) return "implausible slices";
                return null;
            }
            catch (Exception) { region = null; return "region line unreadable"; }
        }

        private static long[] Longs(string text)
        {
            string[] parts = text.Split(';'); long[] values = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // A non-numeric entry throws here and is reported by ParseRegion's catch as an
                // unreadable line.
                values[i] = long.Parse(parts[i], CultureInfo.InvariantCulture);
                // A size past an int is a corrupt file, not a big bake.
                if (values[i] <= 0 || values[i] > int.MaxValue) return null;
            }
            return values;
        }

        /// <summary>
        /// Null when the head and the file length agree, otherwise a reason; body is where the head
        /// ends and total the file's length in bytes.
        /// </summary>
        internal static string RegionsProblem(Dictionary<string, string> head, int body, long total)
        {
            // Between 1 and 4096 regions; anything else is taken as corruption.
            if (!head.TryGetValue("regions", out string n) || !int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out int regions) || regions < 1 || regions > 4096)
                return "implausible region count";
            // Slice boundaries depend on Segment, so a file written with another slice length is
            // rejected.
            if (!head.TryGetValue("segment", out string seg) || seg != Segment.ToString(CultureInfo.InvariantCulture))
                return "implausible size";
            // The head plus every listed slice must add up to the file length exactly: body 500
            // with slices 100 and 40 requires a 640-byte file.
            long expect = body;
            for (int i = 0; i < regions; i++)
            {
                string why = ParseRegion(head, i, out _, out long[] rgba, out long[] alpha);
                if (why != null) return why;
                foreach (long part in rgba) expect += part;
                foreach (long part in alpha) expect += part;
            }
            return expect != total ? "length mismatch" : null;
        }

        // The regions the caller is about to build, handed back with what the
        // file holds for them. False means bake.
        internal static bool LoadRegions(IList<FinalAscentLightRegion> planned, out string how)
        {
            // Set from the head once it reads as a region file, so it can be filled even when
            // false is returned.
            how = "";
            string file = PathFor(FinalAscentMapCache.CurrentFile);
            if (file == null || !File.Exists(file)) return false;
            try
            {
                byte[] all;
                lock (FileGate) all = File.ReadAllBytes(file);
                Dictionary<string, string> head = Head(all, out int body);
                // A missing head or a single-volume file returns false without deleting anything.
                if (head == null || !IsRegionFile(head)) return false;
                head.TryGetValue("how", out how);
                string bad = RegionsProblem(head, body, all.Length);
                if (bad != null) { Drop(file, bad); return false; }
                // Safe to parse directly: RegionsProblem has already validated this key.
                int stored = int.Parse(head["regions"], CultureInfo.InvariantCulture);
                if (stored != planned.Count)
                {
                    Plugin.Log.LogInfo($"{Tag} Stored light regions do not fit this mountain ({stored} vs {planned.Count} regions) - baking instead.");
                    return false;
                }

                // Walks the body in the order SaveRegions wrote it.
                long at = body;
                for (int i = 0; i < stored; i++)
                {
                    // Cannot fail here: RegionsProblem has already parsed every region line.
                    ParseRegion(head, i, out FinalAscentLightRegion disk, out long[] rgbaSizes, out long[] alphaSizes);
                    FinalAscentLightRegion mine = planned[i];
                    // If a later region does not match, planned regions before it keep the views
                    // already assigned to them.
                    if (!mine.Same(disk))
                    { Plugin.Log.LogInfo($"{Tag} Stored light region {i + 1} ({disk.Key}, {disk.Res.x}x{disk.Res.y}x{disk.Res.z} at {disk.Spacing:0.#} m) does not fit the plan ({mine.Key}, {mine.Res.x}x{mine.Res.y}x{mine.Res.z} at {mine.Spacing:0.#} m) - baking instead."); return false; }
                    // Views share the file's byte array rather than copying it; RGBA stays packed
                    // and only alpha is inflated below.
                    mine.Rgba = Views(all, rgbaSizes, ref at);
                    mine.Alpha = Views(all, alphaSizes, ref at);
                }

                int failed = 0;
                Parallel.For(0, stored, new ParallelOptions { MaxDegreeOfParallelism = Workers }, i =>
                {
                    FinalAscentLightRegion r = planned[i];
                    // One whole opacity plane per region, one byte per cell, filled slice by
                    // slice.
                    byte[] buffer = new byte[r.Cells];
                    for (int s = 0; s < r.Alpha.Length; s++)
                    {
                        // Alpha slices are Segment bytes except the last: 10,000,000 cells give
                        // 8,388,608 then 1,611,392.
                        int want = (int)Math.Min(Segment, r.Cells - (long)s * Segment);
                        if (!Inflate(r.Alpha[s], buffer, s * Segment, want)) { Interlocked.Increment(ref failed); return; }
                    }
                    // Set only when every slice of this region inflated fully.
                    r.Opacity = buffer;
                });
                if (failed > 0) { Drop(file, $"{failed} alpha planes damaged"); return false; }
                return true;
            }
            catch (Exception e)
            { Plugin.Log.LogWarning($"{Tag} Stored light regions unreadable ({e.Message}) - baking instead."); return false; }
        }

        /// <summary>
        /// Deletes through Drop, so the reason is logged; a missing file is ignored.
        /// </summary>
        internal static void Discard(string mapFile, string why)
        { string file = PathFor(mapFile); if (file != null && File.Exists(file)) Drop(file, why); }

        /// <summary>
        /// Cuts consecutive slices out of all starting at at and leaves at just past the last one.
        /// </summary>
        private static System.ArraySegment<byte>[] Views(byte[] all, long[] sizes, ref long at)
        {
            System.ArraySegment<byte>[] parts = new System.ArraySegment<byte>[sizes.Length];
            for (int i = 0; i < sizes.Length; i++) { parts[i] = new System.ArraySegment<byte>(all, (int)at, (int)sizes[i]); at += sizes[i]; }
            return parts;
        }

        /// <summary>
        /// Returns the keys and sets body to the first byte after the End line, or null when the
        /// first line is not Magic or End never appears.
        /// </summary>
        private static Dictionary<string, string> Head(byte[] all, out int body)
        {
            body = 0;
            Dictionary<string, string> head = new Dictionary<string, string>();
            int at = 0; bool first = true;
            while (at < all.Length && at < 65536)            // an implausible head is a corrupt file
            {
                // No newline left means the head was cut short, so the file counts as unreadable.
                int end = Array.IndexOf(all, (byte)'\n', at);
                if (end < 0) return null;
                string line = System.Text.Encoding.UTF8.GetString(all, at, end - at);
                at = end + 1;
                // The Magic line carries no key and is skipped once matched.
                if (first) { if (line != Magic) return null; first = false; continue; }
                if (line == End) { body = at; return head; }
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with '=' are ignored; a key that repeats keeps its
                // last value.
                if (eq > 0) head[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return null;
        }

        /// <summary>
        /// Invariant culture keeps ',' free as the field separator on any system locale.
        /// </summary>
        private static string Join(int x, int y, int z)
            => string.Join(",", x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// "R" formatting writes each float so it parses back to the same value.
        /// </summary>
        private static string Join(Vector3 v)
            => string.Join(",", v.x.ToString("R", CultureInfo.InvariantCulture), v.y.ToString("R", CultureInfo.InvariantCulture), v.z.ToString("R", CultureInfo.InvariantCulture));
        /// <summary>
        /// Throws on a missing key or fewer than three numbers; callers treat that as an unreadable
        /// file.
        /// </summary>
        private static int3 Ints(Dictionary<string, string> head, string key)
        { string[] f = head[key].Split(','); return new int3(int.Parse(f[0], CultureInfo.InvariantCulture), int.Parse(f[1], CultureInfo.InvariantCulture), int.Parse(f[2], CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Same format and failure as Ints, read as floats.
        /// </summary>
        private static Vector3 Vec(Dictionary<string, string> head, string key)
        { string[] f = head[key].Split(','); return new Vector3(float.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture)); }

        // Serialises the writers against the readers and deleters.
        private static readonly object FileGate = new object();
    }
}
