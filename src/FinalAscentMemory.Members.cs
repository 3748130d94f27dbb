using System;
using System.Runtime.InteropServices;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentMemory
    {
        /// <summary>
        /// The machine's free physical memory and free commit (page file) in bytes; false when
        /// they cannot be read (no Windows call, or it failed), with both zero.
        /// </summary>
        internal static bool Room(out long ramFree, out long commitFree)
        {
            ramFree = 0L;
            commitFree = 0L;
            try
            {
                Status status = new Status { dwLength = (uint)Marshal.SizeOf(typeof(Status)) };
                if (!GlobalMemoryStatusEx(ref status)) return false;
                ramFree = (long)Math.Min(status.ullAvailPhys, (ulong)long.MaxValue);
                commitFree = (long)Math.Min(status.ullAvailPageFile, (ulong)long.MaxValue);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
