// Stand-in-only control of the Photon stand-in (PhotonUnityNetworking), never named by src/: what the game does to go
// offline and open its room.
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
    }
}
