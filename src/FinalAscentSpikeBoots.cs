using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Spike boots: an item that, carried anywhere in the inventory, keeps its wearer on their feet.
    // They take slips on ice and in the rain, hold against the wind and a wall's pull, and anchor
    // against quakes, waves and avalanches; every save wears them down, and worn-out boots hold
    // nothing until a fresh pair is picked up.
    internal static class FinalAscentSpikeBoots
    {
        private const string Tag = "[FinalAscent]";
        internal const string Name = "FA_SpikeBoots";
        /// <summary>The game item the boots are made from.</summary>
        private const string Base = "0_Items/ClimbingSpike";
        /// <summary>How much wear a pair takes before it is spent.</summary>
        private const float Life = 100f;
        /// <summary>The wear one caught slip costs.</summary>
        private const float SlipWear = 5f;

        private static GameObject _template;
        private static bool _tried;
        private static readonly Dictionary<Character, float> Wear = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, float> AnchoredUntil = new Dictionary<Character, float>();

        /// <summary>The boots' item template, made from the game's item on first use; null when
        /// the game's item is missing.</summary>
        internal static GameObject Template
        {
            get
            {
                if (_template == null && !_tried) Build();
                return _template;
            }
        }

        private static void Build()
        {
            _tried = true;
            GameObject source = Resources.Load<GameObject>(Base);
            if (source == null)
            {
                Plugin.Log.LogWarning(Tag + " Spike boots: template '" + Base + "' missing - no boots.");
                return;
            }
            var shelf = new GameObject("FA_SpikeBootsShelf");
            shelf.SetActive(false);
            Object.DontDestroyOnLoad(shelf);
            GameObject made = Object.Instantiate(source, shelf.transform);
            made.name = Name;
            Item item = made.GetComponent<Item>();
            if (item == null)
            {
                Object.Destroy(shelf);
                Plugin.Log.LogWarning(Tag + " Spike boots: '" + Base + "' is not an item.");
                return;
            }
            // Carried, not used: the boots work from the bag.
            foreach (ItemActionBase action in made.GetComponentsInChildren<ItemActionBase>(true))
                Object.DestroyImmediate(action);
            item.UIData.itemName = "Spike Boots";
            item.UIData.hasMainInteract = false;
            item.UIData.hasSecondInteract = false;
            item.totalUses = -1;
            _template = made;
        }

        /// <summary>The character carries a pair with wear left.</summary>
        internal static bool Worn(Character who)
        {
            if (who == null || who.player == null || !Carries(who.player)) return false;
            return !Wear.TryGetValue(who, out float worn) || worn < Life;
        }

        /// <summary>The boots hold against a push or pull while it lasts; wear is cost per second.</summary>
        internal static bool Hold(Character who, float cost, float dt, string why)
        {
            if (!Worn(who)) return false;
            Spend(who, cost * dt, why);
            return true;
        }

        /// <summary>The boots catch a slip: true when they did (and took its wear).</summary>
        internal static bool Slip(Character who, string why)
        {
            if (!Worn(who)) return false;
            Spend(who, SlipWear, why);
            return true;
        }

        /// <summary>The boots anchor the character against a blow of the weather; anchored for
        /// the next seconds it costs. True when they held.</summary>
        internal static bool Protect(Character who, float cost, string key, int slot = 0)
        {
            if (!Worn(who)) return false;
            Spend(who, cost, key);
            AnchoredUntil[who] = Time.time + Mathf.Max(1f, cost * 0.5f);
            if (slot > 0) FinalAscentWeatherApi.Deed(key, slot, 1f);
            return true;
        }

        /// <summary>The boots are holding the character to the ground right now.</summary>
        internal static bool Anchored(Character who)
        {
            if (who == null) return false;
            if (AnchoredUntil.TryGetValue(who, out float until) && Time.time < until) return true;
            return Worn(who) && who.data != null && who.data.isGrounded;
        }

        private static void Spend(Character who, float wear, string why)
        {
            Wear.TryGetValue(who, out float worn);
            float now = worn + Mathf.Max(0f, wear);
            Wear[who] = now;
            if (worn < Life && now >= Life)
                Plugin.Log.LogInfo(Tag + " Spike boots of '" + who.characterName + "' are worn out (" + why + ").");
        }

        private static bool Carries(Player player)
        {
            foreach (ItemSlot slot in player.itemSlots)
                if (slot != null && slot.GetPrefabName() == Name) return true;
            BackpackSlot backpack = player.backpackSlot;
            if (backpack != null && !backpack.IsEmpty() && backpack.data != null
                && backpack.data.TryGetDataEntry(DataEntryKey.ItemSlots, out BackpackData content))
                foreach (ItemSlot slot in content.itemSlots)
                    if (slot != null && slot.GetPrefabName() == Name) return true;
            return false;
        }
    }
}
