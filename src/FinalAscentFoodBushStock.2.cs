/*
 * Wraps one FinalAscentDiskStock set up for the berry bush family and gives the garden its
 * readiness, failure and template. Warm and Tick pass straight through, so the loading itself
 * belongs to the stock object.
 */
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentFoodBushStock
    {
        private static readonly FinalAscentDiskStock Stock = new FinalAscentDiskStock(
            new FinalAscentDiskStock.Family
            {
                Label = "Futtersturm",
                What = "Beerenbuesche",
                Empty = "no berry bush in sharedassets4",
                Fallback = " - only mushrooms will grow.",
                Attic = "FA_BushStock",
                Read = FinalAscentShroomTreeData.ReadBushes
            });

        internal static bool Ready => Stock.Ready;

        internal static bool Failed => Stock.Failed;

        /// <summary>
        /// Null until the stock is Ready; only the first template is ever used.
        /// </summary>
        internal static GameObject Template => Ready ? Stock.Templates[0] : null;

        internal static void Warm()
        {
            Stock.Warm();
        }

        internal static void Tick()
        {
            Stock.Tick();
        }
    }
}
