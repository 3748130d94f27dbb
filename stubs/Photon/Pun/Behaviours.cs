// Stand-in of Photon.Pun's MonoBehaviours (Photon PUN 2, assembly PhotonUnityNetworking), written from the mod's callers in src/.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Photon.Pun
{
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null)
                {
                    pvCache = PhotonView.Get(this);
                }
                return pvCache;
            }
        }
    }

    /// <summary>Registers itself for PUN's callbacks while enabled; override the callbacks you need.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnConnected()
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnJoinRandomFailed(short returnCode, string message)
        {
        }

        public virtual void OnFriendListUpdate(List<FriendInfo> friendList)
        {
        }

        public virtual void OnConnectedToMaster()
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }

        public virtual void OnRegionListReceived(RegionHandler regionHandler)
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
        }

        public virtual void OnCustomAuthenticationFailed(string debugMessage)
        {
        }
    }

    /// <summary>Keeps the client's connection serviced from Unity's loop (and, online, from a fallback thread).</summary>
    public class PhotonHandler : ConnectionHandler
    {
        private static PhotonHandler instance;

        internal static PhotonHandler Instance => instance;

        /// <summary>Creates the handler's object ("PhotonMono", kept across scene loads) if there is none.</summary>
        internal static void Ensure()
        {
            if (instance != null)
            {
                return;
            }
            var photonGO = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(photonGO);
            instance = photonGO.AddComponent<PhotonHandler>();
            instance.Client = PhotonNetwork.NetworkingClient;
        }

        /// <summary>Incoming: offline there is no server, so the queue stays empty; the messages queued for the
        /// client are counted out only while the message queue runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void FixedUpdate()
        {
            if (!PhotonNetwork.IsMessageQueueRunning)
            {
                return;
            }
            Dispatch();
        }

        /// <summary>Outgoing: the views' updates.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void LateUpdate()
        {
            PhotonNetwork.RunViewUpdate();
        }

        private void Dispatch()
        {
            PhotonPeer peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
            while (peer != null && peer.ReceivedDatagrams.TryDequeue(out _))
            {
            }
        }
    }

    /// <summary>Smoothly moves a remote copy's transform towards the pose last received.</summary>
    public class PhotonTransformView : MonoBehaviourPun, IPunObservable
    {
        private float m_Distance;
        private float m_Angle;
        private Vector3 m_Direction;
        private Vector3 m_NetworkPosition;
        private Vector3 m_StoredPosition;
        private Quaternion m_NetworkRotation;

        public bool m_SynchronizePosition = true;
        public bool m_SynchronizeRotation = true;
        public bool m_SynchronizeScale;
        public bool m_UseLocal;

        private bool m_firstTake;

        public void Awake()
        {
            m_StoredPosition = transform.localPosition;
            m_NetworkPosition = Vector3.zero;
            m_NetworkRotation = Quaternion.identity;
        }

        private void Reset()
        {
            m_UseLocal = true;
        }

        private void OnEnable()
        {
            m_firstTake = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            Transform tr = transform;
            if (!photonView.IsMine)
            {
                if (m_UseLocal)
                {
                    tr.localPosition = Vector3.MoveTowards(tr.localPosition, m_NetworkPosition, m_Distance * Time.deltaTime * PhotonNetwork.SerializationRate);
                    tr.localRotation = Quaternion.RotateTowards(tr.localRotation, m_NetworkRotation, m_Angle * Time.deltaTime * PhotonNetwork.SerializationRate);
                }
                else
                {
                    tr.position = Vector3.MoveTowards(tr.position, m_NetworkPosition, m_Distance * Time.deltaTime * PhotonNetwork.SerializationRate);
                    tr.rotation = Quaternion.RotateTowards(tr.rotation, m_NetworkRotation, m_Angle * Time.deltaTime * PhotonNetwork.SerializationRate);
                }
            }
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            Transform tr = transform;
            if (stream.IsWriting)
            {
                if (m_SynchronizePosition)
                {
                    Vector3 position = m_UseLocal ? tr.localPosition : tr.position;
                    m_Direction = position - m_StoredPosition;
                    m_StoredPosition = position;
                    stream.SendNext(position);
                    stream.SendNext(m_Direction);
                }
                if (m_SynchronizeRotation)
                {
                    stream.SendNext(m_UseLocal ? tr.localRotation : tr.rotation);
                }
                if (m_SynchronizeScale)
                {
                    stream.SendNext(tr.localScale);
                }
            }
            else
            {
                if (m_SynchronizePosition)
                {
                    m_NetworkPosition = (Vector3)stream.ReceiveNext();
                    m_Direction = (Vector3)stream.ReceiveNext();
                    Vector3 current = m_UseLocal ? tr.localPosition : tr.position;
                    if (m_firstTake)
                    {
                        if (m_UseLocal)
                        {
                            tr.localPosition = m_NetworkPosition;
                        }
                        else
                        {
                            tr.position = m_NetworkPosition;
                        }
                        m_Distance = 0f;
                    }
                    else
                    {
                        float lag = Mathf.Abs((float)(PhotonNetwork.Time - info.SentServerTime));
                        m_NetworkPosition += m_Direction * lag;
                        m_Distance = Vector3.Distance(current, m_NetworkPosition);
                    }
                }
                if (m_SynchronizeRotation)
                {
                    m_NetworkRotation = (Quaternion)stream.ReceiveNext();
                    Quaternion current = m_UseLocal ? tr.localRotation : tr.rotation;
                    if (m_firstTake)
                    {
                        m_Angle = 0f;
                        if (m_UseLocal)
                        {
                            tr.localRotation = m_NetworkRotation;
                        }
                        else
                        {
                            tr.rotation = m_NetworkRotation;
                        }
                    }
                    else
                    {
                        m_Angle = Quaternion.Angle(current, m_NetworkRotation);
                    }
                }
                if (m_SynchronizeScale)
                {
                    tr.localScale = (Vector3)stream.ReceiveNext();
                }
                if (m_firstTake)
                {
                    m_firstTake = false;
                }
            }
        }
    }
}
