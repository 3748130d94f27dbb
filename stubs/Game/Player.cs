// Stand-in of the game's Player (Assembly-CSharp, global namespace): a player's inventory — three hotbar
// slots, the temporary slot (250) and the backpack slot (3) — written from the mod's callers in src/.
// It is global, as in the game; files of src/ that mean Photon's player alias Photon.Realtime.Player.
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
