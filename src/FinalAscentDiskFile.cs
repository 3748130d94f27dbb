/*
 * Opens serialized object files, either loose under Root or packed as members of the archive, and
 * serves the raw bytes and decoded records of the objects listed in each file's table. Get caches
 * one instance per name, ignoring case, and reads the header and metadata before publishing it;
 * Forget drops that cache and every open stream. Every object read goes through ReadAt, which
 * either offsets into the archive member or seeks a shared FileStream under _streamGate. Decoding
 * pairs an object's class id with a blueprint from FinalAscentDiskNode and walks its bytes with
 * FinalAscentDiskWalk, while Resolve turns a reference's file number into another cached file.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace TrueFinalAscent
{
    // One file - no gameobjects, scenes, anything: just typed records and their references.
    internal sealed class FinalAscentDiskFile
    {
        internal readonly string Name;
        internal readonly string FullPath;

        // In data.unity3d the blob is read through the bundle - same bytes
        private readonly FinalAscentDiskArchive _archive;
        private readonly long _start, _size;

        /// <summary>
        /// Opened lazily by Channel and used only for loose files; Close disposes it, and the next
        /// read opens it again.
        /// </summary>
        private FileStream _stream;
        internal string UnityVersion = "";

        /// <summary>
        /// Keyed by path id and filled by ReadMetadata, where a repeated id keeps the last row.
        /// </summary>
        internal readonly Dictionary<long, Entry> Objects = new Dictionary<long, Entry>();
        /// <summary>
        /// External file names in table order; a reference's file number n names Externals[n - 1].
        /// </summary>
        internal readonly List<string> Externals = new List<string>();

        private readonly object _streamGate = new object();

        private FinalAscentDiskFile(string name, string full)
        {
            Name = name;
            FullPath = full;
            _archive = Packed(full, out _start, out _size);
        }

        private static FinalAscentDiskArchive Packed(string full, out long start, out long size)
        {
            start = 0;
            size = 0;
            // A file on disk wins, and the null result tells ReadAt to read it directly.
            if (File.Exists(full)) return null;
            var archive = FinalAscentDiskArchive.In(Root);
            // Cuts the Root prefix, turns backslashes into slashes and drops leading slashes,
            // giving the member name the archive is searched for.
            var rel = full.Substring(Path.Combine(Root, "").Length).Replace('\\', '/').TrimStart('/');
            if (archive == null || !archive.Find(rel, out start, out size))
                throw new FileNotFoundException(rel + " is neither loose nor in data.unity3d");
            return archive;
        }

        /// <summary>
        /// One instance per requested name, matched ignoring case and guarded by Gate.
        /// </summary>
        private static readonly Dictionary<string, FinalAscentDiskFile> Open =
            new Dictionary<string, FinalAscentDiskFile>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new object();

        internal static string Root = "";

        internal static FinalAscentDiskFile Get(string name)
        {
            lock (Gate)
            {
                FinalAscentDiskFile f;
                if (Open.TryGetValue(name, out f)) return f;
                // Metadata is read inside the lock, so a name is published only once its table and
                // externals are complete; a failure leaves nothing cached.
                var full = Locate(name);
                f = new FinalAscentDiskFile(name, full);
                f.ReadMetadata();
                Open[name] = f;
                return f;
            }
        }

        // Closed entries re-open the next time someone needs them, so nothing is lost this way
        internal static void Forget()
        {
            lock (Gate)
            {
                // Because streams and the archive cache are cleared too, the next Get reopens
                // everything from disk.
                foreach (var f in Open.Values) f.Close();
                Open.Clear();
                FinalAscentDiskArchive.Forget();
            }
        }

        private FileStream Channel()
        {
            if (_stream == null)
                _stream = new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            return _stream;
        }

        private void Close()
        {
            lock (_streamGate)
            {
                if (_stream == null) return;
                _stream.Dispose();
                _stream = null;
            }
        }

        private void ReadAt(long pos, byte[] buf, int count)
        {
            if (_archive != null)
            {
                // Positions are relative to the member; a range past its _size throws before the
                // archive is touched.
                if (pos < 0 || pos + count > _size)
                    throw new EndOfStreamException(Name + ": " + pos + "+" + count + " past the file end " + _size);
                _archive.Read(_start + pos, buf, 0, count);
                return;
            }
            // Seek and read stay together under the gate, because another thread moving Position
            // between them would read the wrong bytes.
            lock (_streamGate)
            {
                var s = Channel();
                s.Position = pos;
                ReadExact(s, buf, 0, count);
            }
        }

        private static string Locate(string name)
        {
            var rel = name.Replace('\\', '/');
            // A Library/ prefix maps to Resources/; for example, Library/x becomes Resources/x.
            if (rel.StartsWith("Library/", StringComparison.OrdinalIgnoreCase))
                rel = "Resources/" + rel.Substring("Library/".Length);
            // A bundle member can be named with its path inside the archive
            if (rel.StartsWith("archive:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the part after the last slash is kept; for example, archive:a/b becomes b.
                var slash = rel.LastIndexOf('/');
                rel = slash >= 0 ? rel.Substring(slash + 1) : rel;
            }
            return Path.Combine(Root, rel);
        }

        /// <summary>
        /// Where one object's bytes lie. Start already includes the data offset from the header,
        /// and ClassId is -1 when the row's type index was out of range.
        /// </summary>
        internal sealed class Entry
        {
            internal long PathId;
            internal long Start;      // absolute in the file
            internal uint Size;
            internal int ClassId;
        }

        // ----- references within the file -----
        internal FinalAscentDiskFile Resolve(int fileId)
        {
            // File number 0 is this file, and n from 1 to Externals.Count opens Externals[n - 1]
            // through Get; for example, 2 resolves Externals[1].
            if (fileId == 0) return this;
            if (fileId < 1 || fileId > Externals.Count)
                throw new InvalidDataException(Name + ": reference to file " + fileId + ", there are only " + Externals.Count);
            return Get(Externals[fileId - 1]);
        }

        // Header, type list, object table, script renames and external file names
        private void ReadMetadata()
        {
            // A fixed 48-byte header whose numbers are read big-endian whatever the file's byte
            // order: version at 8, an order flag at 16, metadata size at 20 and data offset at 32.
            var head = new byte[48];
            ReadAt(0, head, 48);
            uint version = BigU32(head, 8);
            if (version < 22) throw new InvalidDataException(Name + ": file version " + version + " - 22 or newer expected");
            // The metadata reader is little-endian when this byte is zero and big-endian
            // otherwise.
            bool little = head[16] != 0;
            uint metaSize = BigU32(head, 20);
            long metaDataOffset = BigS64(head, 32);

            var meta = new byte[metaSize];
            // Metadata begins at 48, a multiple of four, so Align on this buffer matches alignment
            // within the file.
            ReadAt(48, meta, (int)metaSize);
            var r = new FinalAscentDiskReader(meta, !little);

            UnityVersion = r.CString();
            r.Int32();                        // target platform
            // Files with embedded type trees are refused, because decoding relies only on
            // blueprints looked up by class id.
            if (r.Bool())
                throw new InvalidDataException(Name + ": carries its own type trees - this reader expects none");
            int numberOfTypes = r.Int32();
            var classIds = new int[numberOfTypes];
            // Each type record is a class id, a bool, a 16-bit value, 16 more bytes for class 114
            // only, and then 16 bytes for every class; only the class id is kept, by index.
            for (int i = 0; i < numberOfTypes; i++)
            {
                int classId = r.Int32();
                r.Bool();
                r.Int16();
                if (classId == 114) r.Skip(16);
                r.Skip(16);
                classIds[i] = classId;
            }

            int count = r.Int32();
            for (int i = 0; i < count; i++)
            {
                // Each table row starts on a four-byte boundary.
                r.Align();
                var e = new Entry();
                e.PathId = r.Int64();
                // Stored offsets are relative to the data offset; for example, 256 with a data
                // offset of 4096 gives 4352.
                e.Start = r.Int64() + metaDataOffset;
                e.Size = r.UInt32();
                int typeIndex = r.Int32();
                // Rows name their type by index, and a bad index yields -1 rather than throwing
                // here.
                e.ClassId = typeIndex >= 0 && typeIndex < classIds.Length ? classIds[typeIndex] : -1;
                Objects[e.PathId] = e;
            }

            int renames = r.Int32();
            // Rename records are consumed so the reader reaches the externals, but nothing from
            // them is kept.
            for (int i = 0; i < renames; i++) { r.Int32(); r.Align(); r.Int64(); }

            int files = r.Int32();
            for (int i = 0; i < files; i++)
            {
                // Of the two strings per external, the first is skipped and the second becomes the
                // name Resolve opens.
                r.CString();                  // path
                r.Skip(16 + 4);               // guid + type
                Externals.Add(r.CString());
            }
        }

        // --- every object, without the engine ---
        internal byte[] Raw(long pathId, out int classId)
        {
            Entry e;
            if (!Objects.TryGetValue(pathId, out e))
                throw new KeyNotFoundException(Name + ": no object " + pathId);
            // The object's exact span is copied into a fresh buffer, so decoding is confined to
            // its bytes.
            classId = e.ClassId;
            var buf = new byte[e.Size];
            ReadAt(e.Start, buf, (int)e.Size);
            return buf;
        }

        internal Dictionary<string, object> Read(long pathId)
        {
            int classId;
            var raw = Raw(pathId, out classId);
            var node = FinalAscentDiskNode.For(classId);                        // class blueprint
            // Object data is always decoded little-endian, independent of the metadata's byte
            // order.
            var r = new FinalAscentDiskReader(raw, true);
            // The cast expects the blueprint's root to decode as a field map.
            return (Dictionary<string, object>)FinalAscentDiskWalk.Value(node, r);
        }

        // The first few fields of an asset - a shader's name sits before its programs do
        internal Dictionary<string, object> ReadHead(long pathId, string last)
        {
            int classId;
            var raw = Raw(pathId, out classId);
            var node = FinalAscentDiskNode.For(classId);
            var r = new FinalAscentDiskReader(raw, true);
            var d = new Dictionary<string, object>();
            // Fields are decoded in blueprint order up to and including the one named last; if no
            // field matches, every field is decoded.
            foreach (var kid in node.Kids)
            {
                d[kid.Name] = FinalAscentDiskWalk.Value(kid, r);
                if (kid.Name == last) break;
            }
            return d;
        }

        internal string ShaderName(long pathId)
        {
            // Keys combine file name and path id, because the cache is shared by all files.
            var key = Name + "|" + pathId;
            lock (ShaderNames) { string s; if (ShaderNames.TryGetValue(key, out s)) return s; }
            // The name is computed outside the lock, so a slow read does not block other lookups;
            // concurrent misses may each compute and store it.
            var name = ShaderNameNow(pathId);
            lock (ShaderNames) ShaderNames[key] = name;
            return name;
        }

        private static readonly Dictionary<string, string> ShaderNames = new Dictionary<string, string>();

        private string ShaderNameNow(long pathId)
        {
            int classId;
            var raw = Raw(pathId, out classId);
            var node = FinalAscentDiskNode.For(classId);
            var r = new FinalAscentDiskReader(raw, true);
            // Fields before m_ParsedForm are stepped over with Skip, so their data never gets
            // built.
            foreach (var kid in node.Kids)
            {
                if (kid.Name != "m_ParsedForm")
                {
                    FinalAscentDiskWalk.Skip(kid, r);
                    continue;
                }
                // m_ParsedForm is m_Name, subshaders, properties
                foreach (var inner in kid.Kids)
                {
                    // m_Name is read as an aligned string; if it or m_ParsedForm is absent, the
                    // result is empty.
                    if (inner.Name == "m_Name") return r.AlignedString();
                    FinalAscentDiskWalk.Skip(inner, r);
                }
            }
            return "";
        }

        // A read at its own position each time, because these line up with nothing else
        internal static byte[] Stream(string path, long offset, long size)
        {
            // The range is independent of any object table, and a loose file gets its own
            // FileStream rather than the shared channel, so no gate is needed.
            var full = Locate(path);
            var buf = new byte[size];
            if (!File.Exists(full))
            {
                long a, s;
                var ar = Packed(full, out a, out s);
                // Bounds are checked against the archive member; the loose path relies on
                // ReadExact to throw at end of file.
                if (offset < 0 || offset + size > s)
                    throw new EndOfStreamException(path + ": " + offset + "+" + size + " past the file end " + s);
                ar.Read(a + offset, buf, 0, (int)size);
                return buf;
            }
            using (var f = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                f.Position = offset;
                ReadExact(f, buf, 0, (int)size);
            }
            return buf;
        }

        private static void ReadExact(Stream s, byte[] buf, int at, int count)
        {
            int got = 0;
            // Stream.Read may return fewer bytes than asked, so it loops; a zero return means the
            // file ended early and throws.
            while (got < count)
            {
                int k = s.Read(buf, at + got, count - got);
                if (k <= 0) throw new EndOfStreamException("File shorter than expected");
                got += k;
            }
        }

        /// <summary>
        /// Big-endian; for example, bytes 0, 0, 1, 2 give 258.
        /// </summary>
        private static uint BigU32(byte[] b, int at) { return ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3]; }
        /// <summary>
        /// Shifts the eight bytes in high-first, so the first byte ends up in the top bits.
        /// </summary>
        private static long BigS64(byte[] b, int at) { long v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | b[at + i]; return v; }
    }
}
