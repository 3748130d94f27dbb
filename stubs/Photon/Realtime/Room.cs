// Stand-in of Photon.Realtime.RoomInfo, Room and RoomOptions (Photon PUN 2, assembly PhotonUnityNetworking),
// written from the mod's callers in src/.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class RoomInfo
    {
        protected string name;
        protected int masterClientId;

        protected internal RoomInfo(string roomName, Hashtable roomProperties)
        {
            name = roomName;
            if (roomProperties != null)
            {
                // Only string keys are kept; Photon's RoomInfo also reads max players, open,
                // visible and similar values from the table's byte keys.
                CustomProperties.MergeStringKeys(roomProperties);
            }
        }

        public Hashtable CustomProperties { get; } = new Hashtable();

        public string Name => name;

        public virtual int PlayerCount { get; protected internal set; }

        public int MaxPlayers { get; protected internal set; }

        public bool IsOpen { get; protected internal set; } = true;

        public bool IsVisible { get; protected internal set; } = true;

        public override string ToString()
        {
            return $"Room: '{name}' {(IsVisible ? "visible" : "hidden")},{(IsOpen ? "open" : "closed")} {MaxPlayers} max, players: {PlayerCount}.";
        }
    }

    public class Room : RoomInfo
    {
        private readonly Dictionary<int, Player> players = new Dictionary<int, Player>();

        protected internal Room(string roomName, RoomOptions options, bool isOffline = false) : base(roomName, options?.CustomRoomProperties)
        {
            IsOffline = isOffline;
            if (options != null)
            {
                // Photon's room also takes the player and empty-room TTLs, the lobby property list
                // and PublishUserId from the options; here they are dropped.
                MaxPlayers = options.MaxPlayers;
                IsOpen = options.IsOpen;
                IsVisible = options.IsVisible;
            }
        }

        public LoadBalancingClient LoadBalancingClient { get; set; }

        public bool IsOffline { get; private set; }

        public override int PlayerCount => players.Count;

        public Dictionary<int, Player> Players => players;

        public int MasterClientId => masterClientId;

        /// <summary>Sets the room's custom properties. Offline they apply at once (a null value removes the key)
        /// and IInRoomCallbacks.OnRoomPropertiesUpdate is called.</summary>
        public virtual bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
            {
                return false;
            }
            Hashtable customProps = propertiesToSet.StripToStringKeys();
            // Applied locally even when IsOffline is false; Photon sends the change to the server
            // in an online room.
            CustomProperties.Merge(customProps);
            CustomProperties.StripKeysWithNullValues();
            LoadBalancingClient?.InRoomCallbackTargets.OnRoomPropertiesUpdate(propertiesToSet);
            return true;
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            int idToFind = findMaster && id == 0 ? masterClientId : id;
            players.TryGetValue(idToFind, out Player result);
            return result;
        }

        /// <summary>Adds a player to the room; the first one becomes master client.</summary>
        protected internal virtual bool AddPlayer(Player player)
        {
            if (players.ContainsKey(player.ActorNumber))
            {
                return false;
            }
            players[player.ActorNumber] = player;
            player.RoomReference = this;
            if (masterClientId == 0)
            {
                masterClientId = player.ActorNumber;
            }
            return true;
        }

        /// <summary>Takes a player out of the room (the master client stays as it was until it is handed on).</summary>
        protected internal virtual bool RemovePlayer(Player player)
        {
            if (!players.Remove(player.ActorNumber))
            {
                return false;
            }
            player.RoomReference = null;
            return true;
        }

        internal void SetMaster(int actorNumber)
        {
            masterClientId = actorNumber;
        }
    }

    public class RoomOptions
    {
        public bool IsVisible { get; set; } = true;

        public bool IsOpen { get; set; } = true;

        public int MaxPlayers;

        public int PlayerTtl;

        public int EmptyRoomTtl;

        public Hashtable CustomRoomProperties;

        public string[] CustomRoomPropertiesForLobby = new string[0];

        public bool PublishUserId;
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public int[] TargetActors;

        public ReceiverGroup Receivers;
    }
}
