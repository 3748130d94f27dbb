using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;

namespace TrueFinalAscent
{
    /// <summary>
    /// A driver, VPN or network tool can deliver several UDP datagrams as one
    /// buffer. Photon's receive loop treats such a buffer as one datagram and
    /// disconnects (error 10040).
    ///
    /// The receive buffer is grown, and every buffer that holds more than one
    /// Photon packet is split into its packets before it is handled. A packet's
    /// length is its 12-byte header plus the lengths of its commands (each with a
    /// 12-byte header), plus 4 bytes when it carries a CRC.
    /// </summary>
    [HarmonyPatch(typeof(SocketUdp), "ReceiveLoop")]
    internal static class FinalAscentUdpSplit
    {
        private const string Tag = "[FinalAscent]";

        // Receive buffer size, and the buffer a split packet is copied into.
        private const int Room = 65536;
        private const int Head = 12;          // peer id, flags, commands
        private const int CommandHead = 12;   // command, channel, flags, length, sequence
        private const byte Encrypted = 1;
        private const byte Crc = 204;

        private static int _told;
        [ThreadStatic] private static byte[] _part;

        /// <summary>
        /// Rewrites the receive loop: the buffer size read from MTU is grown, and
        /// the call to HandleReceivedDatagram goes through <see cref="Handle"/>.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var mtu = AccessTools.PropertyGetter(typeof(IPhotonSocket), "MTU");
            var handle = AccessTools.Method(typeof(IPhotonSocket), "HandleReceivedDatagram");
            var grow = AccessTools.Method(typeof(FinalAscentUdpSplit), "Grow");
            var split = AccessTools.Method(typeof(FinalAscentUdpSplit), "Handle");
            int grown = 0, routed = 0;
            foreach (var one in code)
            {
                if (handle != null && one.Calls(handle))
                {
                    // The instance callvirt becomes a static call; the socket, data, length and
                    // reused values already on the stack become Handle's arguments in the same
                    // order.
                    one.opcode = OpCodes.Call;      // ReceiveLoop uses the interface
                    one.operand = split;            // virtual, the split one static
                    routed++;
                }
                yield return one;
                // Only the first MTU read is grown; the value it leaves on the stack is passed
                // through Grow before it is used.
                if (mtu != null && one.Calls(mtu) && grown == 0)
                {
                    yield return new CodeInstruction(OpCodes.Call, grow);
                    grown++;
                }
            }
            // Any count other than one each means the receive loop did not look as expected; the
            // patch still loads but may not split.
            if (grown != 1 || routed != 1)
                Plugin.Log.LogWarning(Tag + " Photon receive: found pattern " + grown + "/"
                    + routed + " instead of 1/1 - partly unchanged.");
        }

        /// <summary>
        /// The receive buffer is sized from the MTU; grown so that a coalesced
        /// buffer arrives whole.
        /// </summary>
        private static int Grow(int mtu)
        {
            // Example: an MTU of 1200 gives 65536; a larger MTU is kept.
            return Math.Max(mtu, Room);
        }

        /// <summary>
        /// Hands every packet of the buffer to the socket one by one. A buffer
        /// holding a single packet passes unchanged.
        /// </summary>
        internal static void Handle(IPhotonSocket socket, byte[] data, int length, bool reused)
        {
            int inFirst = Measure(data, 0, length);
            // A length that cannot be measured, or a first packet that fills or overruns the
            // buffer, is handed on untouched, exactly as without the patch.
            if (inFirst <= 0 || inFirst >= length)
            {
                socket.HandleReceivedDatagram(data, length, reused);
                return;
            }
            // Warns once per process, across all receive threads.
            if (Interlocked.Exchange(ref _told, 1) == 0)
                Plugin.Log.LogWarning(Tag + " Photon receive: " + length + " bytes in one piece (first packet "
                    + inFirst + " bytes) - driver, VPN or network tool coalesces UDP packets. Being split; "
                    + "without that Photon would disconnect (error 10040).");
            // Allocated once per receiving thread and reused for every packet split from a buffer;
            // Room bytes always fit, since a piece is never longer than the buffer it came from.
            if (_part == null) _part = new byte[Room];
            int offset = 0;
            while (offset < length)
            {
                int one = Measure(data, offset, length);
                // When the rest cannot be measured, the whole remainder goes on as one piece, so
                // the loop always advances and ends at length.
                if (one <= 0) one = length - offset;
                Buffer.BlockCopy(data, offset, _part, 0, one);
                // Passes reused as true because _part is overwritten by the next piece.
                socket.HandleReceivedDatagram(_part, one, true);
                offset += one;
            }
        }

        /// <summary>
        /// How long the packet starting at <paramref name="start"/> is, or -1 if that
        /// cannot be said.
        /// </summary>
        private static int Measure(byte[] data, int start, int end)
        {
            // Fewer than 12 bytes cannot hold a packet header.
            if (end - start < Head) return -1;
            byte flags = data[start + 2];
            // With this flag the command count and lengths cannot be read, so the buffer is never
            // split.
            if (flags == Encrypted) return -1;              // everything after it is opaque
            int count = data[start + 3];
            // A CRC packet carries 4 extra bytes after the header before its first command.
            int at = start + Head + (flags == Crc ? 4 : 0);
            for (int i = 0; i < count; i++)
            {
                if (at + CommandHead > end) return -1;
                // The command length is big-endian in bytes 4..7 of the command header and
                // includes that 12-byte header.
                int size = (data[at + 4] << 24) | (data[at + 5] << 16) | (data[at + 6] << 8) | data[at + 7];
                // A length below the header size would leave the walk stuck or going backwards;
                // one reaching past the buffer means this is not a whole packet.
                if (size < CommandHead || at + size > end) return -1;
                at += size;
            }
            return at - start;
        }
    }
}
