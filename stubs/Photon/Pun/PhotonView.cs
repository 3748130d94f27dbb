// Stand-in of Photon.Pun.PhotonView (Photon PUN 2, assembly PhotonUnityNetworking), written from the mod's callers in src/.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Photon.Pun
{
    /// <summary>A networked object's id and ownership. The id's block (id / 1000) is the creating actor; 0 is the room.
    /// RPCs run the [PunRPC] methods of the object's components for targets that include the local player.</summary>
    public class PhotonView : MonoBehaviour
    {
        [SerializeField]
        private int viewIdField;

        public int sceneViewId;

        public int InstantiationId;

        public bool isRuntimeInstantiated;

        protected internal bool removedFromLocalViewList;

        protected internal bool mixedModeIsReliable;

        protected internal List<object> lastOnSerializeDataSent;

        protected internal List<object> lastOnSerializeDataReceived;

        public ViewSynchronization Synchronization = ViewSynchronization.UnreliableOnChange;

        public ObservableSearch observableSearch = ObservableSearch.Manual;

        public List<Component> ObservedComponents;

        public MonoBehaviour[] RpcMonoBehaviours;

        private object[] instantiationDataField;

        private int ownerActorNr;

        public byte Group;

        public int Prefix = -1;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                if (value != 0 && viewIdField != 0)
                {
                    Debug.LogWarning("Changing a ViewID while it's in use is not possible (except setting it to 0 (not being used). Current ViewID: " + viewIdField);
                    return;
                }
                if (value == 0 && viewIdField != 0)
                {
                    PhotonNetwork.LocalCleanPhotonView(this);
                }
                viewIdField = value;
                CreatorActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                ownerActorNr = CreatorActorNr;
                if (value != 0)
                {
                    PhotonNetwork.RegisterPhotonView(this);
                }
            }
        }

        public object[] InstantiationData
        {
            get => instantiationDataField;
            protected internal set => instantiationDataField = value;
        }

        public int CreatorActorNr { get; private set; }

        public int OwnerActorNr
        {
            get => ownerActorNr;
            set => ownerActorNr = value;
        }

        public bool IsRoomView => CreatorActorNr == 0;

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(ownerActorNr);

        /// <summary>The actor controlling the view: its owner while in the room, else the master client.</summary>
        public int ControllerActorNr
        {
            get
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (ownerActorNr != 0 && room != null && room.GetPlayer(ownerActorNr) is Player owner && !owner.IsInactive)
                {
                    return ownerActorNr;
                }
                if (room != null)
                {
                    return room.MasterClientId;
                }
                return PhotonNetwork.IsMasterClient ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            }
        }

        public bool IsMine => ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public bool AmController => IsMine;

        /// <summary>A scene view takes its scene view ID. A view that already has an ID (set by code, or copied
        /// along with its object) is left as it is.</summary>
        protected internal void Awake()
        {
            if (ViewID != 0)
            {
                return;
            }
            if (sceneViewId != 0)
            {
                ViewID = sceneViewId;
            }
            FindObservables();
        }

        /// <summary>
        /// This stub always calls LocalCleanPhotonView on destroy, unlike PUN, which skips the call
        /// when removedFromLocalViewList is already set.
        /// </summary>
        protected internal void OnDestroy()
        {
            PhotonNetwork.LocalCleanPhotonView(this);
        }

        /// <summary>Collects the IPunObservable components of this object and its children (not those under
        /// another PhotonView) into ObservedComponents; with Manual search only when forced.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindObservables(bool force = false)
        {
            if (!force && observableSearch == ObservableSearch.Manual)
            {
                return;
            }
            if (ObservedComponents == null)
            {
                ObservedComponents = new List<Component>();
            }
            else
            {
                ObservedComponents.Clear();
            }
            bool includeInactive = force || observableSearch == ObservableSearch.AutoFindAll;
            foreach (Component component in GetComponentsInChildren<Component>(includeInactive))
            {
                if (component is IPunObservable && component.GetComponentInParent<PhotonView>(true) == this)
                {
                    ObservedComponents.Add(component);
                }
            }
        }

        public void RefreshRpcMonoBehaviourCache()
        {
            RpcMonoBehaviours = GetComponents<MonoBehaviour>();
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.RPC(this, methodName, target, false, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.RPC(this, methodName, targetPlayer, false, parameters);
        }

        public static PhotonView Get(Component component)
        {
            return component != null ? component.GetComponentInParent<PhotonView>(true) : null;
        }

        public static PhotonView Get(GameObject gameObj)
        {
            return gameObj != null ? gameObj.GetComponentInParent<PhotonView>(true) : null;
        }

        public static PhotonView Find(int viewID)
        {
            return PhotonNetwork.GetPhotonView(viewID);
        }

        public override string ToString()
        {
            return string.Format("View {0}{3} on {1} {2}", ViewID, gameObject != null ? gameObject.name : "GO==null", IsRoomView ? "(scene)" : string.Empty, Prefix > 0 ? "lvl" + Prefix : "");
        }
    }
}
