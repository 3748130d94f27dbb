// Stand-in of the game's Item and its data (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using System.Runtime.CompilerServices;

public enum ItemState
{
    Ground = 0,
    Held = 1,
    InBackpack = 2,
    // The mod writes the backpack state under these names too.
    Backpack = InBackpack,
    InBag = InBackpack,
}

// The item tag bits the mod names by a word.
public static class ItemTag
{
    public const Item.ItemTags Metal = Item.ItemTags.Metal;
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
}

[Serializable]
public class ItemUIData
{
    public string itemName;
    public Texture2D icon;
    public bool hasMainInteract = true;
    public bool hasSecondInteract;
    public bool hideFuel;
    public bool canDrop = true;
    public bool canPocket = true;
}

public class Item : MonoBehaviourPun, IInteractible
{
    [Flags]
    public enum ItemTags
    {
        None = 0,
        Bird = 1,
        Berry = 2,
        Mushroom = 4,
        PackagedFood = 8,
        BingBong = 16,
        Metal = 32,
        Bugle = 64,
        Flare = 128,
        Rope = 256,
        Mystical = 512,
    }

    public static List<Item> ALL_ITEMS = new List<Item>();
    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemTags itemTags;
    public ItemState itemState;
    public ItemInstanceData data;
    public Rigidbody rig;
    public ItemCooking cooking;
    public Character holderCharacter;
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers = new Renderer[0];
    public Collider[] colliders = new Collider[0];
    public float mass = 1f;
    private int carryWeight = 1;
    public int totalUses = -1;
    public float progress;
    public bool blocksSprint;
    public bool canUseOnFriend;
    public bool gliderHold;
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public Item isSecretlyOtherItemPrefab;
    public Vector3 centerOfMass;
    public Transform backpackSlotTransform;
    public Optionable<(BackpackSlot, BackpackReference)> backpackReference;
    public bool inActiveList;
    public bool blockInteraction;

    private Character lastThrownCharacter;
    private float lastThrownTime;
    private ItemPhysicsSyncer physicsSyncer;

    public void Awake()
    {
        if (rig == null)
        {
            rig = GetComponent<Rigidbody>();
        }
        if (cooking == null)
        {
            cooking = GetComponent<ItemCooking>();
        }
        physicsSyncer = GetComponent<ItemPhysicsSyncer>();
        if (data == null)
        {
            data = new ItemInstanceData(Guid.NewGuid());
        }
        ALL_ITEMS.Add(this);
    }

    public void OnEnable()
    {
        if (!inActiveList)
        {
            ALL_ACTIVE_ITEMS.Add(this);
            inActiveList = true;
        }
    }

    public void OnDisable()
    {
        if (inActiveList)
        {
            ALL_ACTIVE_ITEMS.Remove(this);
            inActiveList = false;
        }
    }

    public void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
        ALL_ACTIVE_ITEMS.Remove(this);
        inActiveList = false;
    }

    // A loose item that leaves the world (above 4000 or below -2000) is sent back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (itemState != ItemState.Ground)
        {
            return;
        }
        float y = transform.position.y;
        if (y > 4000f || y < -2000f)
        {
            transform.position = Vector3.zero;
        }
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data == null)
        {
            data = new ItemInstanceData(Guid.NewGuid());
        }
        return data.RegisterNewEntry<T>(key);
    }

    public T GetData<T>(DataEntryKey key, Func<T> createDefault) where T : DataEntryValue, new()
    {
        if (data == null)
        {
            data = new ItemInstanceData(Guid.NewGuid());
        }
        if (data.TryGetDataEntry(key, out T value))
        {
            return value;
        }
        value = createDefault != null ? createDefault() : new T();
        data.data[key] = value;
        return value;
    }

    public static bool TryGetItemFromCollider(Collider collider, out Item item)
    {
        item = collider != null ? collider.GetComponentInParent<Item>() : null;
        return item != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(ItemState setState, Character character = null)
    {
        itemState = setState;
        holderCharacter = setState == ItemState.Held ? character : null;
    }

    // The use-remaining bar, as a fraction 0..1.
    public float useRemainingPercentage = 1f;

    public void SetUseRemainingPercentage(float percentage)
    {
        useRemainingPercentage = percentage;
    }

    public void SetKinematic(bool value)
    {
        if (rig != null)
        {
            rig.isKinematic = value;
        }
    }

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
    {
        photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, value, position, rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        SetKinematic(value);
    }

    // The master hands the item to its picker: it is in his hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RequestPickup(PhotonView characterView)
    {
        Character character = characterView != null ? characterView.GetComponent<Character>() : null;
        if (character != null)
        {
            character.refs.items.Equip(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void RPC_SetThrownData(int characterID, float throwCharge)
    {
        PhotonView view = PhotonView.Find(characterID);
        lastThrownCharacter = view != null ? view.GetComponent<Character>() : null;
        lastThrownTime = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
    }

    // The master refused the pickup: the item stays where it is.
    public bool pickupDenied;

    [PunRPC]
    public void DenyPickupRPC()
    {
        pickupDenied = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPC_Clone()
    {
    }

    private void ForceSyncForFrames(int frames)
    {
        if (physicsSyncer != null)
        {
            physicsSyncer.ForceSyncForFrames(frames);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUsePrimary()
    {
        isUsingPrimary = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUseSecondary()
    {
        isUsingSecondary = true;
    }

    public void CancelUsePrimary()
    {
        isUsingPrimary = false;
        progress = 0f;
    }

    public void CancelUseSecondary()
    {
        isUsingSecondary = false;
        progress = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastPrimary()
    {
        isUsingPrimary = false;
        progress = 0f;
        // The use is done: the actions that act then run, and the item's components hear of it.
        foreach (ItemAction action in GetComponents<ItemAction>())
        {
            if (action.OnCastFinished) action.RunAction();
        }
        SendMessage("OnPrimaryFinishedCast", SendMessageOptions.DontRequireReceiver);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return itemState == ItemState.Ground && !blockInteraction;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (interactor != null)
        {
            RequestPickup(interactor.GetComponent<PhotonView>());
        }
    }

    public void HoverEnter()
    {
    }

    public void HoverExit()
    {
    }

    public Vector3 Center()
    {
        return transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetInteractionText()
    {
        return "pick up";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName()
    {
        return UIData != null ? UIData.itemName : name;
    }
}

// The per-instance data of an item: typed entries by key.
[Serializable]
public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData()
        : this(Guid.NewGuid())
    {
    }

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        if (data.TryGetValue(key, out DataEntryValue found) && found is T typed)
        {
            value = typed;
            return true;
        }
        value = null;
        return false;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (TryGetDataEntry(key, out T value))
        {
            return value;
        }
        value = new T();
        data[key] = value;
        return value;
    }
}

// One inventory slot: a prefab and its instance data.
public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;

    public bool IsEmpty()
    {
        return prefab == null;
    }

    public string GetPrefabName()
    {
        return prefab != null ? prefab.name : "";
    }

    public void SetItem(Item itemPrefab, ItemInstanceData itemData)
    {
        prefab = itemPrefab;
        data = itemData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }
}

// The game's item list; the item library adds its items here too.
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        return Instance.itemLookup.TryGetValue(itemID, out item);
    }

    public static bool TryGetItem(string itemName, out Item item)
    {
        foreach (KeyValuePair<ushort, Item> pair in Instance.itemLookup)
        {
            if (pair.Value != null && pair.Value.name == itemName)
            {
                item = pair.Value;
                return true;
            }
        }
        item = null;
        return false;
    }
}
