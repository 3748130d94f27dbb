// Stand-in of the game's item data bits (Assembly-CSharp), written from the mod's callers in src/.
using System.IO;
using TMPro;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

// An int entry of an item's data that may be unset.
public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

// The input prompt sprites.
public class InputSpriteData : SingletonAsset<InputSpriteData>
{
    public TMP_SpriteAsset keyboardSprites;

    // "<Keyboard>/space" gives the sprite tag of that key.
    public string GetSpriteTagFromInputPathKeyboard(string inputPath)
    {
        if (string.IsNullOrEmpty(inputPath))
        {
            return "";
        }
        int slash = inputPath.LastIndexOf('/');
        string key = slash >= 0 ? inputPath.Substring(slash + 1) : inputPath;
        return "<sprite name=\"" + key + "\">";
    }
}

// A player's inventory, as it is sent to the others.
public struct InventorySyncData : IBinarySerializable
{
    public ItemSlot[] slots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        this.slots = slots;
        this.backpackSlot = backpackSlot;
        this.tempFullSlot = tempFullSlot;
    }

    public void Serialize(BinaryWriter writer)
    {
        int count = slots != null ? slots.Length : 0;
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            Write(writer, slots[i]);
        }
        Write(writer, backpackSlot);
        Write(writer, tempFullSlot);
    }

    private static void Write(BinaryWriter writer, ItemSlot slot)
    {
        bool full = slot != null && !slot.IsEmpty();
        writer.Write(full ? slot.prefab.itemID : (ushort)ushort.MaxValue);
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                value.Serialize(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
