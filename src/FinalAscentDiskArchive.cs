/*
 * Locates assets inside a UnityFS bundle on disk and reads their unpacked bytes, inflating only
 * the blocks that cover the requested range. A static registry keyed by root directory opens each
 * archive once. The constructor parses the header and the block and node directories into running
 * offset tables. Find turns an asset name into a start and size in the unpacked stream. Read maps
 * that range onto blocks by binary search and pulls each block through a least-recently-used
 * cache, which opens a shared file stream on first use. Forget closes every opened archive and
 * empties the registry, so later In calls parse the files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TrueFinalAscent
{
    /// <summary>
    /// Reads a named asset straight out of a Unity "data.unity3d" bundle (UnityFS format) kept on
    /// disk.
    ///
    /// A shipped data.unity3d is usually LZ4-compressed on disk, but LZ4 is block based: every block
    /// carries its own plain size and packed size, so the file can be walked block by block. Only the
    /// blocks behind the bytes being asked for are inflated, and the most recently used of them are
    /// kept in a small cache.
    /// </summary>
    internal sealed class FinalAscentDiskArchive
    {
        private const string FileName = "data.unity3d";
        /// <summary>
        /// Number of unpacked blocks held in the cache; adding a 33rd drops the least recently used
        /// one.
        /// </summary>
        private const int Keep = 32;

        /// <summary>
        /// Keyed by root directory, ignoring case; a null value is stored when the file is missing,
        /// so later calls return null without checking the disk again.
        /// </summary>
        private static readonly Dictionary<string, FinalAscentDiskArchive> Opened =
            new Dictionary<string, FinalAscentDiskArchive>(StringComparer.OrdinalIgnoreCase);
        private static readonly object OpenGate = new object();

        private readonly string _path;
        /// <summary>
        /// File offset where the packed block data begins; every _packedAt value is relative to
        /// this.
        /// </summary>
        private readonly long _dataStart;

        // Per block: where it starts in the unpacked and in the packed data, its sizes and its pack type.
        private readonly long[] _plainAt, _packedAt;
        private readonly int[] _plainSize, _packedSize, _kind;

        private readonly Dictionary<string, Node> _nodes =
            new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Start is a position in the concatenated unpacked stream, not in the file, so it is
        /// passed straight to Read.
        /// </summary>
        private struct Node { internal long Start, Size; }

        private readonly object _gate = new object();
        private readonly Dictionary<int, byte[]> _cache = new Dictionary<int, byte[]>();
        /// <summary>
        /// Most recently used block index at the front; the last entry is the one evicted.
        /// </summary>
        private readonly LinkedList<int> _recent = new LinkedList<int>();
        private FileStream _stream;
        /// <summary>
        /// Scratch buffer for packed bytes, reused across reads and grown to the largest block seen
        /// so far; only touched under _gate.
        /// </summary>
        private byte[] _packed = new byte[0];

        internal static FinalAscentDiskArchive In(string root)
        {
            lock (OpenGate)
            {
                FinalAscentDiskArchive hit;
                // A null root is treated as an empty string, so Path.Combine yields the bare file
                // name, resolved against the current directory.
                if (Opened.TryGetValue(root ?? "", out hit)) return hit;
                string path = Path.Combine(root ?? "", FileName);
                // If the constructor throws on a malformed file, the exception propagates and
                // nothing is stored, so the next call tries again.
                hit = File.Exists(path) ? new FinalAscentDiskArchive(path) : null;
                Opened[root ?? ""] = hit;
                return hit;
            }
        }

        internal static void Forget()
        {
            // Archives still held by callers stay usable, because Block reopens the stream when
            // _stream is null.
            lock (OpenGate) { foreach (var d in Opened.Values) if (d != null) d.Close(); Opened.Clear(); }
        }

        private FinalAscentDiskArchive(string path)
        {
            _path = path;
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var r = new BinaryReader(s);
                if (CString(r) != "UnityFS") throw new InvalidDataException(FileName + ": not a UnityFS archive");
                // Values in the header are big-endian, hence BigU32 rather than the reader's
                // little-endian methods.
                uint format = BigU32(r.ReadBytes(4), 0);
                // Skips two more zero-terminated strings and eight bytes that this reader does not
                // use.
                CString(r); CString(r); r.ReadBytes(8);
                var head = r.ReadBytes(12);
                int blocksInfoComp = (int)BigU32(head, 0);
                int blocksInfoPlain = (int)BigU32(head, 4);
                uint flags = BigU32(head, 8);

                // Format 7 and later pads the header to 16 bytes, e.g. position 45 becomes (45 +
                // 15) / 16 * 16 = 48.
                if (format >= 7) s.Position = (s.Position + 15) / 16 * 16;
                // Flag 0x80 puts the directory at the end of the file; otherwise it follows the
                // header directly.
                long infoAt = (flags & 128) != 0 ? s.Length - blocksInfoComp : s.Position;

                long dataStart = s.Position;
                s.Position = infoAt;
                // The low six bits of the flags give the directory's pack type.
                byte[] dir = Unpack(r.ReadBytes(blocksInfoComp), blocksInfoPlain, (int)(flags & 0x3F));
                // With the directory at the end, the data follows the header; otherwise it follows
                // the directory.
                dataStart = (flags & 128) != 0 ? dataStart : infoAt + blocksInfoComp;
                if ((flags & 512) != 0) dataStart = (dataStart + 15) / 16 * 16;
                _dataStart = dataStart;

                // Block directory: plain size, packed size, then the packing type.
                int p = 16;
                // The first 16 bytes of the directory are skipped before the block count.
                int blockCount = BigS32(dir, p); p += 4;
                _plainAt = new long[blockCount];
                _packedAt = new long[blockCount];
                _plainSize = new int[blockCount];
                _packedSize = new int[blockCount];
                _kind = new int[blockCount];
                long plainAt = 0, packedAt = 0;
                for (int b = 0; b < blockCount; b++)
                {
                    _plainSize[b] = (int)BigU32(dir, p + 0);
                    _packedSize[b] = (int)BigU32(dir, p + 4);
                    // The per-block flags are a big-endian 16-bit value whose low six bits hold
                    // the pack type.
                    _kind[b] = ((dir[p + 8] << 8) | dir[p + 9]) & 0x3F;
                    p += 10;
                    // Running totals: plain sizes 100 and 50 give _plainAt values 0 and 100.
                    _plainAt[b] = plainAt; _packedAt[b] = packedAt;
                    plainAt += _plainSize[b]; packedAt += _packedSize[b];
                }

                // Node directory: one (offset, size, path) row per asset packed in here.
                int nodeCount = BigS32(dir, p); p += 4;
                for (int n = 0; n < nodeCount; n++)
                {
                    long start = BigS64(dir, p), size = BigS64(dir, p + 8);
                    // Twenty bytes: two 8-byte values plus a 4-byte field that is not kept.
                    p += 20;
                    // The path runs up to the next zero byte.
                    int end = Array.IndexOf(dir, (byte)0, p);
                    string nodePath = Encoding.UTF8.GetString(dir, p, end - p);
                    p = end + 1;
                    // If a name repeats, the later row replaces the earlier one.
                    _nodes[nodePath] = new Node { Start = start, Size = size };
                }
            }
        }

        /// <summary>Copies the archive's unpacked bytes from <paramref name="pos"/> into the caller's buffer.</summary>
        internal void Read(long pos, byte[] buf, int at, int count)
        {
            // The lock spans the whole loop, because the cache, _recent and _packed are shared
            // between calls.
            lock (_gate)
                while (count > 0)
                {
                    int block = BlockAt(pos);
                    byte[] data = Block(block);
                    int inBlock = (int)(pos - _plainAt[block]);
                    // Block start 1000 with size 500, pos 1400 and count 300 gives inBlock 400 and
                    // n 100; the remaining 200 bytes come from the next block.
                    int n = Math.Min(count, data.Length - inBlock);
                    Buffer.BlockCopy(data, inBlock, buf, at, n);
                    pos += n; at += n; count -= n;
                }
        }

        /// <summary>
        /// Find an asset by its exact name (case-insensitive) and return where it starts in the
        /// unpacked data and how long it is.
        /// </summary>
        internal bool Find(string name, out long start, out long size)
        {
            Node n;
            // _nodes is filled only by the constructor, so a lookup reads a fixed table.
            if (_nodes.TryGetValue(name, out n)) { start = n.Start; size = n.Size; return true; }
            start = 0; size = 0; return false;
        }

        private int BlockAt(long pos)
        {
            // Finds the last block whose plain start is at or below pos, e.g. starts 0, 100, 150
            // and pos 120 give block 1.
            int lo = 0, hi = _plainAt.Length - 1;
            while (lo < hi)
            {
                // Rounding mid upward keeps the loop moving when hi is lo + 1, since lo = mid then
                // always advances.
                int mid = (lo + hi + 1) >> 1;
                if (_plainAt[mid] <= pos) lo = mid; else hi = mid - 1;
            }
            // A negative position, or one at or past the end of the last block, is rejected here;
            // Read may already have copied earlier blocks into the buffer.
            if (pos < _plainAt[lo] || pos >= _plainAt[lo] + _plainSize[lo])
                throw new EndOfStreamException(FileName + ": position " + pos + " is out of range");
            return lo;
        }

        private byte[] Block(int index)
        {
            byte[] data;
            if (_cache.TryGetValue(index, out data))
            {
                // A hit moves the index to the front, so it becomes the last candidate for
                // eviction.
                _recent.Remove(index); _recent.AddFirst(index);
                return data;
            }
            // The stream is opened on the first miss with a 64 KiB buffer and stays open until
            // Close.
            if (_stream == null) _stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            int packedSize = _packedSize[index];
            if (_packed.Length < packedSize) _packed = new byte[packedSize];
            _stream.Position = _dataStart + _packedAt[index];
            ReadExact(_stream, _packed, packedSize);

            data = new byte[_plainSize[index]];
            // Type 0 is stored as is; types 2 and 3 are both decoded as plain LZ4 blocks.
            if (_kind[index] == 0) Buffer.BlockCopy(_packed, 0, data, 0, packedSize);
            else if (_kind[index] == 2 || _kind[index] == 3) Lz4(_packed, packedSize, data);
            else throw new InvalidDataException(FileName + ": pack type " + _kind[index] + " not supported");

            _cache[index] = data; _recent.AddFirst(index);
            // The oldest entry is dropped once the cache exceeds Keep.
            if (_recent.Count > Keep) { _cache.Remove(_recent.Last.Value); _recent.RemoveLast(); }
            return data;
        }

        private void Close()
        {
            lock (_gate)
            {
                if (_stream != null) { _stream.Dispose(); _stream = null; }
                _cache.Clear(); _recent.Clear();
            }
        }

        private static byte[] Unpack(byte[] data, int plainSize, int kind)
        {
            // Type 0 returns the input array itself, not a copy.
            if (kind == 0) return data;
            if (kind != 2 && kind != 3) throw new InvalidDataException(FileName + ": directory with pack type " + kind + " not supported");
            var dst = new byte[plainSize];
            Lz4(data, data.Length, dst);
            return dst;
        }

        /// <summary>One LZ4 block, token by token.</summary>
        private static void Lz4(byte[] src, int srcLen, byte[] dst)
        {
            int i = 0, o = 0;
            while (i < srcLen)
            {
                int token = src[i++];
                // The high nibble is the literal length; 15 means further bytes are added until
                // one is not 255, e.g. 15 + 255 + 3 = 273.
                int litLen = token >> 4;
                if (litLen == 15)
                {
                    int b;
                    do { b = src[i++]; litLen += b; } while (b == 255);
                }
                if (i + litLen > srcLen || o + litLen > dst.Length) throw new InvalidDataException(FileName + ": LZ4 block corrupted");
                Buffer.BlockCopy(src, i, dst, o, litLen);
                i += litLen; o += litLen;

                if (i >= srcLen) break;                       // the last sequence only has literals
                // The match offset is two bytes, little-endian, counted back from the current
                // output position.
                int offset = src[i] | (src[i + 1] << 8); i += 2;
                int matchLen = token & 15;
                if (matchLen == 15)
                {
                    int b;
                    do { b = src[i++]; matchLen += b; } while (b == 255);
                }
                // Matches are at least four bytes, so the stored length is biased by 4.
                matchLen += 4;

                int from = o - offset;
                if (offset == 0 || from < 0 || o + matchLen > dst.Length) throw new InvalidDataException(FileName + ": LZ4 block corrupted");
                // With offset at least matchLen, source and destination do not overlap, so one
                // block copy is exact.
                if (offset >= matchLen)
                {
                    Buffer.BlockCopy(dst, from, dst, o, matchLen); o += matchLen;
                }
                else
                {
                    for (int k = 0; k < matchLen; k++) dst[o++] = dst[from + k];   // overlapping runs copy byte by byte, on purpose
                }
            }
            // The output must exactly fill the block's plain size taken from the directory.
            if (o != dst.Length) throw new InvalidDataException(FileName + ": LZ4 block yielded " + o + " instead of " + dst.Length + " bytes");
        }

        /// <summary>
        /// Reads until a zero byte; ReadByte throws at end of stream if none is found.
        /// </summary>
        private static string CString(BinaryReader br)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = br.ReadByte()) != 0) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes have
        /// arrived.
        /// </summary>
        private static void ReadExact(Stream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) throw new EndOfStreamException(FileName + " shorter than expected");
                got += n;
            }
        }

        /// <summary>
        /// Big-endian: the first byte is the most significant.
        /// </summary>
        private static uint BigU32(byte[] b, int at) { return ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3]; }
        private static int BigS32(byte[] b, int at) { return (int)BigU32(b, at); }
        private static long BigS64(byte[] b, int at) { long v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | b[at + i]; return v; }
    }
}
