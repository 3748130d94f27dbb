/*
 * Reads numbers and strings from a byte array at a moving position, in the byte order chosen at
 * construction. Each call advances Pos past what it read, and Align rounds Pos up to the next
 * multiple of four to match the writer's padding.
 */
using System;
using System.Text;

namespace TrueFinalAscent
{
    // Endian-aware, byte by byte, nothing shared between calls
    internal sealed class FinalAscentDiskReader
    {
        internal readonly byte[] Buf;
        internal int Pos;

        private readonly bool _little;

        internal FinalAscentDiskReader(byte[] buf, bool little) { Buf = buf; _little = little; }

        /// <summary>
        /// For example, 5 becomes 8, while 8 stays 8.
        /// </summary>
        internal void Align() { Pos = (Pos + 3) & ~3; }
        internal void Skip(int n) { Pos += n; }

        internal bool Bool() { return Buf[Pos++] != 0; }
        internal byte U8() { return Buf[Pos++]; }

        internal short Int16()
        {
            short v = _little ? (short)(Buf[Pos] | (Buf[Pos + 1] << 8)) : (short)((Buf[Pos] << 8) | Buf[Pos + 1]);
            Pos += 2;
            return v;
        }

        internal int Int32()
        {
            int v = _little
                ? Buf[Pos] | (Buf[Pos + 1] << 8) | (Buf[Pos + 2] << 16) | (Buf[Pos + 3] << 24)
                : (Buf[Pos] << 24) | (Buf[Pos + 1] << 16) | (Buf[Pos + 2] << 8) | Buf[Pos + 3];
            Pos += 4;
            return v;
        }

        internal uint UInt32() { return unchecked((uint)Int32()); }

        internal long Int64()
        {
            // Reads two 32-bit halves; in little order the second half is the high one.
            long a = UInt32(), b = UInt32();
            return _little ? (b << 32) | a : (a << 32) | b;
        }

        /// <summary>
        /// Reinterprets the int's bits as a float; GetBytes and ToSingle use the same machine
        /// order, so the bit pattern survives.
        /// </summary>
        internal float Single() { return BitConverter.ToSingle(BitConverter.GetBytes(Int32()), 0); }
        internal double Double() { return BitConverter.Int64BitsToDouble(Int64()); }

        internal byte[] Bytes(int n)
        {
            var b = new byte[n];
            Buffer.BlockCopy(Buf, Pos, b, 0, n);
            Pos += n;
            return b;
        }

        // What the writer pads to four with
        internal string AlignedString()
        {
            // A length prefix, then UTF-8 bytes; a length of zero or less gives an empty string
            // and moves nothing. For example, length 5 at 0 ends at 9 and aligns to 12.
            int n = Int32();
            var s = n > 0 ? Encoding.UTF8.GetString(Buf, Pos, n) : "";
            Pos += Math.Max(n, 0);
            Align();
            return s;
        }

        internal string CString()
        {
            // Reads up to the zero byte, then steps past it.
            int start = Pos;
            while (Buf[Pos] != 0) Pos++;
            var s = Encoding.UTF8.GetString(Buf, start, Pos - start);
            Pos++;
            return s;
        }
    }
}
