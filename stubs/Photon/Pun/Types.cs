// Stand-in of Photon.Pun's small types (Photon PUN 2, assembly PhotonUnityNetworking), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    public enum ViewSynchronization
    {
        Off,
        ReliableDeltaCompressed,
        Unreliable,
        UnreliableOnChange,
    }

    public enum ObservableSearch
    {
        Manual,
        AutoFindActive,
        AutoFindAll,
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public interface IPunOwnershipCallbacks
    {
        void OnOwnershipRequest(PhotonView targetView, Player requestingPlayer);

        void OnOwnershipTransfered(PhotonView targetView, Player previousOwner);

        void OnOwnershipTransferFailed(PhotonView targetView, Player senderOfFailedRequest);
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

        void Destroy(GameObject gameObject);
    }

    public struct PhotonMessageInfo
    {
        private readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        public double SentServerTime => (uint)timeInt / 1000.0d;

        public int SentServerTimestamp => timeInt;

        public override string ToString()
        {
            return string.Format("[PhotonMessageInfo: Sender='{1}' Senttime={0}]", SentServerTime, Sender);
        }
    }

    /// <summary>The data a view writes (IsWriting) or reads in OnPhotonSerializeView.</summary>
    public class PhotonStream
    {
        private List<object> writeData;
        private object[] readData;
        private int currentItem;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            if (!write && incomingData != null)
            {
                readData = incomingData;
            }
        }

        public bool IsWriting { get; private set; }

        public int Count => IsWriting ? (writeData?.Count ?? 0) : (readData?.Length ?? 0);

        public object ReceiveNext()
        {
            // A stream built for reading with null data, or one read past its last item, logs this
            // error and returns null in this stub; PUN's ReceiveNext checks only IsWriting and
            // then indexes readData, so there an overrun throws instead.
            if (IsWriting || readData == null || currentItem >= readData.Length)
            {
                Debug.LogError("Error: you cannot read this stream that you are writing!");
                return null;
            }
            return readData[currentItem++];
        }

        public void SendNext(object obj)
        {
            if (!IsWriting)
            {
                Debug.LogError("Error: you cannot write/send to this stream that you are reading!");
                return;
            }
            if (writeData == null)
            {
                writeData = new List<object>();
            }
            writeData.Add(obj);
        }

        public object[] ToArray()
        {
            return IsWriting ? (writeData ?? new List<object>()).ToArray() : readData;
        }
    }

    /// <summary>The parameters of one network instantiation.</summary>
    public struct InstantiateParameters
    {
        public int[] viewIDs;
        public byte objLevelPrefix;
        public object[] data;
        public byte group;
        public Quaternion rotation;
        public Vector3 position;
        public string prefabName;
        public Player creator;
        public int timestamp;

        public InstantiateParameters(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, byte objLevelPrefix, int[] viewIDs, Player creator, int timestamp)
        {
            this.prefabName = prefabName;
            this.position = position;
            this.rotation = rotation;
            this.group = group;
            this.data = data;
            this.objLevelPrefix = objLevelPrefix;
            this.viewIDs = viewIDs;
            this.creator = creator;
            this.timestamp = timestamp;
        }
    }

    /// <summary>PUN's default prefab pool: prefabs come from Resources (cached in ResourceCache) and are returned
    /// inactive; a prefab Resources does not hold is an error, and null.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null)
            {
                res = Resources.Load<GameObject>(prefabId);
                if (res == null)
                {
                    Debug.LogError("DefaultPool failed to load \"" + prefabId + "\". Make sure it's in a \"Resources\" folder. Or use a custom IPunPrefabPool.");
                    return null;
                }
                ResourceCache[prefabId] = res;
            }
            bool wasActive = res.activeSelf;
            if (wasActive)
            {
                res.SetActive(false);
            }
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive)
            {
                res.SetActive(true);
            }
            return instance;
        }

        public void Destroy(GameObject gameObject)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
