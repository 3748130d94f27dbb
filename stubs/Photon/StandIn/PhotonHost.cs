// Stand-in-only controls of the Photon stand-in (PhotonUnityNetworking), never named by src/: what the game does to go
// offline and open its room, and what other clients would do (join, leave, take over as master client).
using Photon.Realtime;

namespace Photon.Pun.StandIn
{
    public static class PhotonHost
    {
        /// <summary>Goes offline (PhotonNetwork.OfflineMode = true) and opens the offline room with the local player
        /// (actor 1) as master client; the matchmaking callbacks OnCreatedRoom and OnJoinedRoom follow.</summary>
        public static Room StartOffline(string roomName = "offline room", string nickName = null, string userId = null, RoomOptions options = null)
        {
            PhotonNetwork.OfflineMode = true;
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
            var room = new Room(roomName, options ?? new RoomOptions(), true) { LoadBalancingClient = client };
            room.AddPlayer(client.LocalPlayer);
            client.CurrentRoom = room;
            client.State = ClientState.Joined;
            client.MatchMakingCallbackTargets.OnCreatedRoom();
            client.MatchMakingCallbackTargets.OnJoinedRoom();
            return room;
        }

        /// <summary>Leaves the room and offline mode, and forgets every registered view.</summary>
        public static void Stop()
        {
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.ResetViews();
        }

        /// <summary>Another client joins the room: a player with the next actor number; OnPlayerEnteredRoom follows.</summary>
        public static Player AddRemotePlayer(string nickName, string userId = null)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return null;
            }
            int actor = 1;
            foreach (int known in room.Players.Keys)
            {
                if (known >= actor)
                {
                    actor = known + 1;
                }
            }
            var player = new Player(nickName, actor, false) { UserId = userId };
            room.AddPlayer(player);
            room.LoadBalancingClient?.InRoomCallbackTargets.OnPlayerEnteredRoom(player);
            return player;
        }

        /// <summary>A client leaves the room: OnPlayerLeftRoom, and OnMasterClientSwitched if it was master client.</summary>
        public static void RemoveRemotePlayer(Player player)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || player == null || player.IsLocal)
            {
                return;
            }
            int master = room.MasterClientId;
            room.RemovePlayer(player);
            room.LoadBalancingClient?.InRoomCallbackTargets.OnPlayerLeftRoom(player);
            if (master != room.MasterClientId)
            {
                room.LoadBalancingClient?.InRoomCallbackTargets.OnMasterClientSwitched(room.GetPlayer(room.MasterClientId));
            }
        }

        /// <summary>Makes a player of the room master client; OnMasterClientSwitched follows.</summary>
        public static void SetMasterClient(Player player)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || player == null || !room.Players.ContainsKey(player.ActorNumber) || room.MasterClientId == player.ActorNumber)
            {
                return;
            }
            room.SetMasterClientId(player.ActorNumber);
            room.LoadBalancingClient?.InRoomCallbackTargets.OnMasterClientSwitched(player);
        }

        /// <summary>A remote player changes its own custom properties (as its client would).</summary>
        public static void SetRemotePlayerProperties(Player player, ExitGames.Client.Photon.Hashtable properties)
        {
            player?.SetCustomProperties(properties);
        }
    }
}
