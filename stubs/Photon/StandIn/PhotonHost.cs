// Stand-in-only control of the Photon stand-in (PhotonUnityNetworking), never named by src/: what the game does to go
// offline or online and open its room, and the other players who join and leave it.
using System;
using System.Linq;
using Photon.Realtime;

namespace Photon.Pun.StandIn
{
    public static class PhotonHost
    {
        /// <summary>The wire to the other players: called with each event the local player raises (its code, content
        /// and options), for the host to hand to whom it is meant for.</summary>
        public static Action<byte, object, RaiseEventOptions> Sent;

        /// <summary>Goes offline (PhotonNetwork.OfflineMode = true) and opens the offline room with the local player
        /// (actor 1) as master client; the matchmaking callbacks OnCreatedRoom and OnJoinedRoom follow. A room that
        /// is not offline is left first.</summary>
        public static Room StartOffline(string roomName = "offline room", string nickName = null, string userId = null, RoomOptions options = null)
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            if (client.CurrentRoom != null && !client.CurrentRoom.IsOffline)
            {
                Leave();
            }
            PhotonNetwork.OfflineMode = true;
            return Open(roomName, nickName, userId, options, true);
        }

        /// <summary>Opens a room that is not offline (PhotonNetwork.OfflineMode false), created by the local player
        /// (actor 1), who is its master client; OnCreatedRoom and OnJoinedRoom follow. An offline room is left first.</summary>
        public static Room StartOnline(string roomName = "room", string nickName = null, string userId = null, RoomOptions options = null)
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            if (client.CurrentRoom != null && client.CurrentRoom.IsOffline || PhotonNetwork.OfflineMode)
            {
                PhotonNetwork.OfflineMode = false;
            }
            else if (client.CurrentRoom != null)
            {
                return client.CurrentRoom;
            }
            client.LocalPlayer.ActorNumber = 1;
            client.State = ClientState.ConnectedToMasterServer;
            PhotonHandler.Ensure();
            return Open(roomName, nickName, userId, options, false);
        }

        private static Room Open(string roomName, string nickName, string userId, RoomOptions options, bool offline)
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            if (nickName != null)
            {
                client.LocalPlayer.NickName = nickName;
            }
            if (userId != null)
            {
                client.LocalPlayer.UserId = userId;
            }
            if (client.CurrentRoom != null)
            {
                return client.CurrentRoom;
            }
            var room = new Room(roomName, options ?? new RoomOptions(), offline) { LoadBalancingClient = client };
            room.AddPlayer(client.LocalPlayer);
            client.CurrentRoom = room;
            client.State = ClientState.Joined;
            client.MatchMakingCallbackTargets.OnCreatedRoom();
            client.MatchMakingCallbackTargets.OnJoinedRoom();
            return room;
        }

        /// <summary>Leaves the room and disconnects, as leaving a room that is not offline does: OnLeftRoom and
        /// OnDisconnected follow.</summary>
        public static void Leave()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            if (PhotonNetwork.OfflineMode)
            {
                PhotonNetwork.OfflineMode = false;
                return;
            }
            if (client.CurrentRoom != null)
            {
                client.CurrentRoom = null;
                client.MatchMakingCallbackTargets.OnLeftRoom();
            }
            client.LocalPlayer.ActorNumber = -1;
            client.State = ClientState.Disconnected;
            client.ConnectionCallbackTargets.OnDisconnected(DisconnectCause.DisconnectByClientLogic);
        }

        /// <summary>Seats a remote player in the current room under the next free actor number;
        /// OnPlayerEnteredRoom follows.</summary>
        public static Player Join(string nickName, string userId = null, ExitGames.Client.Photon.Hashtable properties = null)
        {
            Room room = PhotonNetwork.CurrentRoom;
            int actor = room.Players.Keys.DefaultIfEmpty(0).Max() + 1;
            var player = new Player(nickName, actor, false, properties) { UserId = userId };
            room.AddPlayer(player);
            room.LoadBalancingClient.InRoomCallbackTargets.OnPlayerEnteredRoom(player);
            return player;
        }

        /// <summary>Removes a remote player from the room; OnPlayerLeftRoom follows. When it was the master client,
        /// the player with the lowest actor number left takes over (OnMasterClientSwitched).</summary>
        public static void Remove(Player player)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || player == null || player.IsLocal || !room.RemovePlayer(player))
            {
                return;
            }
            room.LoadBalancingClient.InRoomCallbackTargets.OnPlayerLeftRoom(player);
            if (room.MasterClientId == player.ActorNumber && room.PlayerCount > 0)
            {
                SetMaster(room.Players.Values.OrderBy(p => p.ActorNumber).First());
            }
        }

        /// <summary>Hands the master client to another player of the room; OnMasterClientSwitched follows.</summary>
        public static void SetMaster(Player player)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || player == null || !room.Players.ContainsKey(player.ActorNumber) || room.MasterClientId == player.ActorNumber)
            {
                return;
            }
            room.SetMaster(player.ActorNumber);
            room.LoadBalancingClient.InRoomCallbackTargets.OnMasterClientSwitched(player);
        }
    }
}
