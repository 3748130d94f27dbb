// Stand-in of PEAKLib.Items' ItemContent (the item library mod, PEAKLib), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Photon.Pun;
using PEAKLib.Core;

namespace PEAKLib.Items
{
    /// <summary>An item prefab to add to the game. Register puts it into the game's ItemDatabase (with a free item ID
    /// if its own is taken) and into PUN's default prefab pool as "0_Items/&lt;name&gt;", so the game can spawn it.</summary>
    public class ItemContent
    {
        public const string PrefabFolder = "0_Items/";

        public ItemContent(Item item)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
        }

        public Item Item { get; }

        public ModDefinition Owner { get; private set; }

        public ItemContent Register(ModDefinition owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }
            if (Owner != null)
            {
                throw new InvalidOperationException($"Item '{Item.name}' is already registered by {Owner}.");
            }
            Dictionary<ushort, Item> lookup = ItemDatabase.Instance.itemLookup;
            if (lookup.TryGetValue(Item.itemID, out Item present) && present != Item)
            {
                Item.itemID = FreeId(lookup);
            }
            lookup[Item.itemID] = Item;
            if (PhotonNetwork.PrefabPool is DefaultPool pool)
            {
                pool.ResourceCache[PrefabFolder + Item.gameObject.name] = Item.gameObject;
            }
            Owner = owner;
            owner.Content.Add(this);
            return this;
        }

        private static ushort FreeId(Dictionary<ushort, Item> lookup)
        {
            int highest = 0;
            foreach (ushort id in lookup.Keys)
            {
                highest = Math.Max(highest, id);
            }
            for (int id = highest + 1; id <= ushort.MaxValue; id++)
            {
                if (!lookup.ContainsKey((ushort)id))
                {
                    return (ushort)id;
                }
            }
            for (int id = 1; id <= ushort.MaxValue; id++)
            {
                if (!lookup.ContainsKey((ushort)id))
                {
                    return (ushort)id;
                }
            }
            throw new InvalidOperationException("The item database has no free item ID.");
        }
    }
}
