// Stand-in of ExitGames.Client.Photon event and send types (Photon PUN 2, assembly PhotonUnityNetworking),
// written from the mod's callers in src/.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public enum DeliveryMode
    {
        Unreliable = 0,
        Reliable = 1,
        UnreliableUnsequenced = 2,
        ReliableUnsequenced = 3,
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public DeliveryMode DeliveryMode;

        public bool Reliability
        {
            get => DeliveryMode == DeliveryMode.Reliable;
            set => DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable;
        }
    }

    /// <summary>An event as it arrives: a code and its parameters (254 the sender's actor number, 245 the data).</summary>
    public class EventData
    {
        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public byte SenderKey = 254;
        public byte CustomDataKey = 245;

        public object this[byte key]
        {
            get
            {
                Parameters.TryGetValue(key, out object value);
                return value;
            }
            set
            {
                Parameters[key] = value;
            }
        }

        public int Sender => this[SenderKey] is int sender ? sender : -1;

        public object CustomData => this[CustomDataKey];

        public override string ToString()
        {
            return $"Event {Code}.";
        }
    }

    public enum PhotonSocketState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
    }

    public enum ConnectionProtocol : byte
    {
        Udp = 0,
        Tcp = 1,
        WebSocket = 4,
        WebSocketSecure = 5,
    }
}
