// Stand-in of ExitGames.Client.Photon's peer and socket (Photon PUN 2, assembly PhotonUnityNetworking),
// written from the mod's callers in src/. Offline nothing is sent; a socket's datagrams are queued on its peer.
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ExitGames.Client.Photon
{
    public class PhotonPeer
    {
        /// <summary>Stand-in only: datagrams handed in by a socket, oldest first.</summary>
        public readonly ConcurrentQueue<byte[]> ReceivedDatagrams = new ConcurrentQueue<byte[]>();

        public PhotonPeer(ConnectionProtocol protocolType)
        {
            TransportProtocol = protocolType;
        }

        public ConnectionProtocol TransportProtocol { get; set; }

        public int DisconnectTimeout { get; set; } = 10000;

        public int SentCountAllowance { get; set; } = 7;

        public int MaximumTransferUnit { get; set; } = 1200;

        public PeerStateValue PeerState { get; internal set; } = PeerStateValue.Disconnected;

        public int QueuedIncomingCommands => ReceivedDatagrams.Count;

        /// <summary>Sends acknowledgements only; without a connection there is nothing to send (false).</summary>
        public bool SendAcksOnly()
        {
            return PeerState == PeerStateValue.Connected;
        }

        internal void ReceiveIncomingCommands(byte[] inBuffer, int length)
        {
            var copy = new byte[length];
            Buffer.BlockCopy(inBuffer, 0, copy, 0, length);
            ReceivedDatagrams.Enqueue(copy);
        }
    }

    public enum PeerStateValue : byte
    {
        Disconnected = 0,
        Connecting = 1,
        InitializingApplication = 10,
        Connected = 3,
        Disconnecting = 4,
    }

    /// <summary>Base of Photon's sockets: hands each received datagram to its peer.</summary>
    public abstract class IPhotonSocket
    {
        protected internal PhotonPeer peer;

        protected IPhotonSocket(PhotonPeer peer)
        {
            this.peer = peer;
        }

        public PhotonSocketState State { get; protected set; }

        public int MTU => peer != null ? peer.MaximumTransferUnit : 1200;

        public abstract bool Connect();

        public abstract bool Disconnect();

        public void HandleReceivedDatagram(byte[] inBuffer, int length, bool willBeReused)
        {
            peer?.ReceiveIncomingCommands(inBuffer, length);
        }
    }

    /// <summary>UDP socket of the peer; ReceiveLoop reads datagrams of at most MTU bytes while connected.</summary>
    public class SocketUdp : IPhotonSocket, IDisposable
    {
        private Socket sock;
        private readonly string host;
        private readonly int port;

        public SocketUdp(PhotonPeer npeer) : this(npeer, null, 0)
        {
        }

        /// <summary>Stand-in only: a socket bound to a server address (host, port).</summary>
        public SocketUdp(PhotonPeer npeer, string host, int port) : base(npeer)
        {
            this.host = host;
            this.port = port;
        }

        public override bool Connect()
        {
            if (host == null)
            {
                return false;
            }
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.Connect(host, port);
            State = PhotonSocketState.Connected;
            return true;
        }

        public override bool Disconnect()
        {
            State = PhotonSocketState.Disconnecting;
            try
            {
                sock?.Close();
            }
            catch (Exception)
            {
            }
            sock = null;
            State = PhotonSocketState.Disconnected;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveLoop()
        {
            byte[] inBuffer = new byte[this.MTU];
            while (this.State == PhotonSocketState.Connected && sock != null)
            {
                try
                {
                    int read = sock.Receive(inBuffer);
                    this.HandleReceivedDatagram(inBuffer, read, true);
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
            this.Disconnect();
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
