// Stand-in of Photon.Realtime.LoadBalancingClient (Photon PUN 2, assembly PhotonUnityNetworking), written from the
// mod's callers in src/. Offline only: no server is reached; the client holds the local player and the offline room,
// and dispatches events and callbacks to the targets registered with AddCallbackTarget.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using System.Runtime.CompilerServices;

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated,
        Authenticating,
        Authenticated,
        JoiningLobby,
        JoinedLobby,
        DisconnectingFromMasterServer,
        ConnectingToGameServer,
        ConnectedToGameServer,
        Joining,
        Joined,
        Leaving,
        DisconnectingFromGameServer,
        ConnectingToMasterServer,
        Disconnecting,
        Disconnected,
        ConnectedToMasterServer,
        ConnectingToNameServer,
        ConnectedToNameServer,
        DisconnectingFromNameServer,
        ConnectWithFallbackProtocol,
    }

    public class LoadBalancingPeer : PhotonPeer
    {
        public LoadBalancingPeer(ConnectionProtocol protocolType) : base(protocolType)
        {
        }
    }

    public class LoadBalancingClient
    {
        private class CallbackTargetChange
        {
            public readonly object Target;
            public readonly bool AddTarget;

            public CallbackTargetChange(object target, bool addTarget)
            {
                Target = target;
                AddTarget = addTarget;
            }
        }

        private readonly Queue<CallbackTargetChange> callbackTargetChanges = new Queue<CallbackTargetChange>();
        private readonly HashSet<object> callbackTargets = new HashSet<object>();

        public ConnectionCallbacksContainer ConnectionCallbackTargets;
        public MatchMakingCallbacksContainer MatchMakingCallbackTargets;
        internal InRoomCallbacksContainer InRoomCallbackTargets;

        public event Action<EventData> EventReceived;

        private ClientState state = ClientState.PeerCreated;

        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp)
        {
            LoadBalancingPeer = new LoadBalancingPeer(protocol);
            ConnectionCallbackTargets = new ConnectionCallbacksContainer(this);
            MatchMakingCallbackTargets = new MatchMakingCallbacksContainer(this);
            InRoomCallbackTargets = new InRoomCallbacksContainer(this);
            LocalPlayer = new Player(string.Empty, -1, true);
        }

        public LoadBalancingPeer LoadBalancingPeer { get; private set; }

        public ClientState State
        {
            get => state;
            set
            {
                // Only stores the value; Photon's setter also returns early when the state is
                // unchanged and otherwise raises StateChanged with the old and new state.
                state = value;
            }
        }

        public bool IsConnected => LoadBalancingPeer != null && State != ClientState.PeerCreated && State != ClientState.Disconnected;

        public Player LocalPlayer { get; internal set; }

        public string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        public Room CurrentRoom { get; set; }

        public void AddCallbackTarget(object target)
        {
            callbackTargetChanges.Enqueue(new CallbackTargetChange(target, true));
        }

        public void RemoveCallbackTarget(object target)
        {
            callbackTargetChanges.Enqueue(new CallbackTargetChange(target, false));
        }

        /// <summary>Applies the queued AddCallbackTarget/RemoveCallbackTarget changes to the callback containers
        /// and to EventReceived.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateCallbackTargets()
        {
            while (callbackTargetChanges.Count > 0)
            {
                CallbackTargetChange change = callbackTargetChanges.Dequeue();
                if (change.AddTarget)
                {
                    if (callbackTargets.Contains(change.Target))
                    {
                        continue;
                    }
                    callbackTargets.Add(change.Target);
                }
                else
                {
                    if (!callbackTargets.Contains(change.Target))
                    {
                        continue;
                    }
                    callbackTargets.Remove(change.Target);
                }
                UpdateCallbackTarget<IInRoomCallbacks>(change, InRoomCallbackTargets);
                UpdateCallbackTarget<IConnectionCallbacks>(change, ConnectionCallbackTargets);
                UpdateCallbackTarget<IMatchmakingCallbacks>(change, MatchMakingCallbackTargets);
                // Targets go only into the in-room, connection and matchmaking containers and
                // EventReceived; Photon also sorts them into lobby, WebRPC and error-info
                // containers.
                if (change.Target is IOnEventCallback onEventCallback)
                {
                    if (change.AddTarget)
                    {
                        EventReceived += onEventCallback.OnEvent;
                    }
                    else
                    {
                        EventReceived -= onEventCallback.OnEvent;
                    }
                }
            }
        }

        private void UpdateCallbackTarget<T>(CallbackTargetChange change, List<T> container) where T : class
        {
            if (change.Target is T target)
            {
                if (change.AddTarget)
                {
                    container.Add(target);
                }
                else
                {
                    container.Remove(target);
                }
            }
        }

        /// <summary>Handles an incoming event: first the client's own bookkeeping, then EventReceived.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEvent(EventData photonEvent)
        {
            // No event code is handled here, so join, leave and property events leave CurrentRoom
            // and its players as they are, unlike Photon's OnEvent, which updates them before this
            // step.
            UpdateCallbackTargets();
            EventReceived?.Invoke(photonEvent);
        }
    }
}
