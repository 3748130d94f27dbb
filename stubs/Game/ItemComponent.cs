// Stand-in of the game's item components (Assembly-CSharp), written from the mod's callers in src/.
using System;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

// A behaviour on an item prefab that reads and writes the item's instance data.
public class ItemComponent : MonoBehaviourPun
{
    public Item item;

    public Character holderCharacter => item != null ? item.holderCharacter : null;

    public virtual void Awake()
    {
        item = GetComponent<Item>();
    }

    public virtual void OnInstanceDataSet()
    {
    }

    public T GetData<T>(DataEntryKey key, Func<T> createDefault) where T : DataEntryValue, new()
    {
        if (item == null)
        {
            item = GetComponent<Item>();
        }
        return item.GetData(key, createDefault);
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        return GetData<T>(key, null);
    }
}

// Cooking of an item at a fire.
public class ItemCooking : ItemComponent
{
    public bool canBeCooked = true;
    public int timesCookedLocal;
    public GameObject explosionPrefab;
    public AdditionalCookingBehavior[] additionalCookingBehaviors = new AdditionalCookingBehavior[0];
    public bool exploded;

    public void FinishCooking()
    {
        timesCookedLocal++;
        foreach (AdditionalCookingBehavior behaviour in additionalCookingBehaviors)
        {
            behaviour.Cook(this, timesCookedLocal);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPC_CookingExplode()
    {
        CookingExplodeImpl();
    }

    // Spawns the explosion once, where the item is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CookingExplodeImpl()
    {
        exploded = true;
        if (explosionPrefab != null)
        {
            UnityEngine.Object.Instantiate<GameObject>(explosionPrefab, transform.position, transform.rotation);
        }
    }
}

// Parts of an item's action list.
public class ItemActionBase : MonoBehaviour
{
    public Item item;

    public virtual void Awake()
    {
        item = GetComponent<Item>();
    }
}

public class ItemAction : ItemActionBase
{
    public bool OnCastFinished;
    public bool OnConsumed;

    public virtual void RunAction()
    {
    }
}
