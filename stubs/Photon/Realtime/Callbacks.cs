// Stand-in of Photon.Realtime's callback interfaces and containers (Photon PUN 2, assembly PhotonUnityNetworking),
// written from the mod's callers in src/.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        Exception,
        ServerTimeout,
        ClientTimeout,
        DisconnectByServerLogic,
        DisconnectByServerReasonUnknown,
        InvalidAuthentication,
        CustomAuthenticationFailed,
        AuthenticationTicketExpired,
        MaxCcuReached,
        InvalidRegion,
        OperationNotAllowedInCurrentState,
        DisconnectByClientLogic,
        DisconnectByOperationLimit,
        DisconnectByDisconnectMessage,
    }

    /// <summary>
    /// Carries no data in this stub, unlike Photon's RegionHandler, which holds the list of
    /// available regions and the best region.
    /// </summary>
    public class RegionHandler
    {
    }

    /// <summary>
    /// Empty in this stub; Photon's FriendInfo carries a friend's user ID, online state and room.
    /// </summary>
    public class FriendInfo
    {
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();

        void OnConnectedToMaster();

        void OnDisconnected(DisconnectCause cause);

        void OnRegionListReceived(RegionHandler regionHandler);

        void OnCustomAuthenticationResponse(Dictionary<string, object> data);

        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);

        void OnCreatedRoom();

        void OnCreateRoomFailed(short returnCode, string message);

        void OnJoinedRoom();

        void OnJoinRoomFailed(short returnCode, string message);

        void OnJoinRandomFailed(short returnCode, string message);

        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);

        void OnPlayerLeftRoom(Player otherPlayer);

        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);

        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);

        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    /// <summary>
    /// Each container in this file loops over a ToArray copy, so a target added to or removed from
    /// the list while a call is being sent out misses or still gets that call; PUN's containers
    /// loop over the list itself.
    /// </summary>
    public class ConnectionCallbacksContainer : List<IConnectionCallbacks>, IConnectionCallbacks
    {
        private readonly LoadBalancingClient client;

        public ConnectionCallbacksContainer(LoadBalancingClient client)
        {
            this.client = client;
        }

        public void OnConnected()
        {
            client.UpdateCallbackTargets();
            foreach (IConnectionCallbacks target in this.ToArray())
            {
                target.OnConnected();
            }
        }

        public void OnConnectedToMaster()
        {
            client.UpdateCallbackTargets();
            foreach (IConnectionCallbacks target in this.ToArray())
            {
                target.OnConnectedToMaster();
            }
        }

        public void OnRegionListReceived(RegionHandler regionHandler)
        {
            client.UpdateCallbackTargets();
            foreach (IConnectionCallbacks target in this.ToArray())
            {
                target.OnRegionListReceived(regionHandler);
            }
        }

        public void OnDisconnected(DisconnectCause cause)
        {
            client.UpdateCallbackTargets();
            foreach (IConnectionCallbacks target in this.ToArray())
            {
                target.OnDisconnected(cause);
            }
        }

        public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
            client.UpdateCallbackTargets();
            foreach (IConnectionCallbacks target in this.ToArray())
            {
                target.OnCustomAuthenticationResponse(data);
            }
        }

        public void OnCustomAuthenticationFailed(string debugMessage)
        {
            client.UpdateCallbackTargets();
            foreach (IConnectionCallbacks target in this.ToArray())
            {
                target.OnCustomAuthenticationFailed(debugMessage);
            }
        }
    }

    public class MatchMakingCallbacksContainer : List<IMatchmakingCallbacks>, IMatchmakingCallbacks
    {
        private readonly LoadBalancingClient client;

        public MatchMakingCallbacksContainer(LoadBalancingClient client)
        {
            this.client = client;
        }

        public void OnCreatedRoom()
        {
            client.UpdateCallbackTargets();
            foreach (IMatchmakingCallbacks target in this.ToArray())
            {
                target.OnCreatedRoom();
            }
        }

        public void OnJoinedRoom()
        {
            client.UpdateCallbackTargets();
            foreach (IMatchmakingCallbacks target in this.ToArray())
            {
                target.OnJoinedRoom();
            }
        }

        public void OnCreateRoomFailed(short returnCode, string message)
        {
            client.UpdateCallbackTargets();
            foreach (IMatchmakingCallbacks target in this.ToArray())
            {
                target.OnCreateRoomFailed(returnCode, message);
            }
        }

        public void OnJoinRandomFailed(short returnCode, string message)
        {
            client.UpdateCallbackTargets();
            foreach (IMatchmakingCallbacks target in this.ToArray())
            {
                target.OnJoinRandomFailed(returnCode, message);
            }
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
            client.UpdateCallbackTargets();
            foreach (IMatchmakingCallbacks target in this.ToArray())
            {
                target.OnJoinRoomFailed(returnCode, message);
            }
        }

        public void OnLeftRoom()
        {
            client.UpdateCallbackTargets();
            foreach (IMatchmakingCallbacks target in this.ToArray())
            {
                target.OnLeftRoom();
            }
        }

        public void OnFriendListUpdate(List<FriendInfo> friendList)
        {
            client.UpdateCallbackTargets();
            foreach (IMatchmakingCallbacks target in this.ToArray())
            {
                target.OnFriendListUpdate(friendList);
            }
        }
    }

    public class InRoomCallbacksContainer : List<IInRoomCallbacks>, IInRoomCallbacks
    {
        private readonly LoadBalancingClient client;

        public InRoomCallbacksContainer(LoadBalancingClient client)
        {
            this.client = client;
        }

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            client.UpdateCallbackTargets();
            foreach (IInRoomCallbacks target in this.ToArray())
            {
                target.OnPlayerEnteredRoom(newPlayer);
            }
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            client.UpdateCallbackTargets();
            foreach (IInRoomCallbacks target in this.ToArray())
            {
                target.OnPlayerLeftRoom(otherPlayer);
            }
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            client.UpdateCallbackTargets();
            foreach (IInRoomCallbacks target in this.ToArray())
            {
                target.OnRoomPropertiesUpdate(propertiesThatChanged);
            }
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProp)
        {
            client.UpdateCallbackTargets();
            foreach (IInRoomCallbacks target in this.ToArray())
            {
                target.OnPlayerPropertiesUpdate(targetPlayer, changedProp);
            }
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            client.UpdateCallbackTargets();
            foreach (IInRoomCallbacks target in this.ToArray())
            {
                target.OnMasterClientSwitched(newMasterClient);
            }
        }
    }
}
