// Stand-in of the game's Player (Assembly-CSharp, global namespace): a player's inventory — three hotbar
// slots, the temporary slot (250) and the backpack slot (3) — written from the mod's callers in src/.
// It is global, as in the game; files of src/ that mean Photon's player alias Photon.Realtime.Player. PlayerSeats places
// one for each player in the room.
using Photon.Pun;
using Zorro.Core;
using System.Runtime.CompilerServices;

public class Player : MonoBehaviourPun
{
    public static Player localPlayer;

    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public ItemSlot tempFullSlot = new ItemSlot();
    public BackpackSlot backpackSlot = new BackpackSlot();
    public Character character;

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID == 250) return tempFullSlot;
        if (slotID == 3) return backpackSlot;
        return slotID < itemSlots.Length ? itemSlots[slotID] : null;
    }

    public void EmptySlot(Optionable<byte> slot, bool isTemp)
    {
        if (slot.IsNone) return;
        GetItemSlot(slot.Value)?.SetItem(null, null);
    }

    // Puts the item into the first empty hotbar slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (ItemDatabase.Instance == null || !ItemDatabase.Instance.itemLookup.TryGetValue(itemID, out Item prefab)) return false;
        foreach (ItemSlot candidate in itemSlots)
        {
            if (candidate.IsEmpty())
            {
                candidate.SetItem(prefab, instanceData ?? new ItemInstanceData(System.Guid.NewGuid()));
                slot = candidate;
                return true;
            }
        }
        return false;
    }

    // The inventory another machine sent (InventorySyncData's bytes: the hotbar count, then the item id of
    // each hotbar slot, the backpack slot and the temporary slot; ushort.MaxValue for an empty slot).
    // An item that stays in its slot keeps its data.
    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                ushort id = reader.ReadUInt16();
                if (i < itemSlots.Length) Fill(itemSlots[i], id);
            }
            Fill(backpackSlot, reader.ReadUInt16());
            Fill(tempFullSlot, reader.ReadUInt16());
        }
    }

    private static void Fill(ItemSlot slot, ushort itemID)
    {
        if (slot == null) return;
        Item prefab = null;
        if (itemID != ushort.MaxValue && ItemDatabase.Instance != null) ItemDatabase.Instance.itemLookup.TryGetValue(itemID, out prefab);
        if (prefab == null)
        {
            slot.EmptyOut();
        }
        else if (slot.prefab != prefab)
        {
            slot.SetItem(prefab, new ItemInstanceData(System.Guid.NewGuid()));
        }
    }

    private void Awake()
    {
        if (photonView == null || photonView.IsMine) localPlayer = this;
    }
}

// The Player of each player in the room, as the game always has it: the local one when the room opens, one for each
// player seated later (instantiated by their own machine, so owned by them), each gone when its player leaves. It
// lives across scene loads, as the inventory does.
internal sealed class PlayerSeats : Photon.Realtime.IMatchmakingCallbacks, Photon.Realtime.IInRoomCallbacks
{
    [ModuleInitializer]
    internal static void Register() => PhotonNetwork.AddCallbackTarget(new PlayerSeats());

    private static void Seat(Photon.Realtime.Player who)
    {
        int[] ids = { PhotonNetwork.AllocateViewID(who.ActorNumber) };
        UnityEngine.Object.DontDestroyOnLoad(PhotonNetwork.NetworkInstantiate(new InstantiateParameters("Player", UnityEngine.Vector3.zero,
            UnityEngine.Quaternion.identity, 0, null, PhotonNetwork.currentLevelPrefix, ids, who, PhotonNetwork.ServerTimestamp), false, true));
    }

    private static void Unseat(int actor)
    {
        foreach (Player one in UnityEngine.Object.FindObjectsByType<Player>(UnityEngine.FindObjectsSortMode.None))
        {
            if (actor < 0 || one.photonView.OwnerActorNr == actor) UnityEngine.Object.Destroy(one.gameObject);
        }
    }

    public void OnJoinedRoom() => Seat(PhotonNetwork.LocalPlayer);
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) => Seat(newPlayer);
    public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) => Unseat(otherPlayer.ActorNumber);
    public void OnLeftRoom() => Unseat(-1);
    public void OnFriendListUpdate(System.Collections.Generic.List<Photon.Realtime.FriendInfo> friendList) { }
    public void OnCreatedRoom() { }
    public void OnCreateRoomFailed(short returnCode, string message) { }
    public void OnJoinRoomFailed(short returnCode, string message) { }
    public void OnJoinRandomFailed(short returnCode, string message) { }
    public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
    public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }
    public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient) { }
}
