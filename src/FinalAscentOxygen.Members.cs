using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentOxygen
    {
        /// <summary>
        /// Makes the tank template cookable at a fire and bursting when overcooked, like the
        /// game's explosive items: it gets an ItemCooking if the source had none, and the first
        /// explosion the loaded items carry is copied under the shelf (inactive, kept across
        /// scene loads) as its explosion.
        /// </summary>
        private static void Cookable(GameObject made, Transform shelf)
        {
            if (made == null) return;
            ItemCooking cooking = made.GetComponent<ItemCooking>();
            if (cooking == null) cooking = made.AddComponent<ItemCooking>();
            cooking.canBeCooked = true;
            if (cooking.explosionPrefab != null) return;
            foreach (ItemCooking other in Resources.FindObjectsOfTypeAll<ItemCooking>())
            {
                if (other == null || other == cooking || other.explosionPrefab == null) continue;
                GameObject burst = Object.Instantiate(other.explosionPrefab, shelf);
                burst.name = other.explosionPrefab.name;
                cooking.explosionPrefab = burst;
                Plugin.Log.LogInfo($"{Tag} Oxygen tank: bursts like '{other.name}' when overcooked.");
                return;
            }
            Plugin.Log.LogInfo($"{Tag} Oxygen tank: no explosion found among the loaded items - it cooks without a burst.");
        }
    }
}
