/*
 * Wraps one FinalAscentDiskStock family that reads berry bush templates through
 * FinalAscentShroomTreeData.ReadBushes. It exposes that stock's ready and failed flags and its
 * first template. Warm and Tick are passed straight through to the stock.
 */
using UnityEngine;

namespace TrueFinalAscent
{
    // The berry bush stock: one family read from the game's own shared
    // file — see FinalAscentDiskStock for the pipeline.
    internal static class FinalAscentFoodBushStock
    {
        private static readonly FinalAscentDiskStock Stock = new FinalAscentDiskStock(new FinalAscentDiskStock.Family
        {
            Label = "Futtersturm",
            What = "Beerenbuesche",
            Empty = "no berry bush in sharedassets4",
            Fallback = " - only mushrooms will grow.",
            Attic = "FA_BushStock",
            Read = FinalAscentShroomTreeData.ReadBushes,
        });

        internal static bool Ready => Stock.Ready;
        internal static bool Failed => Stock.Failed;

        /// <summary>
        /// Null until the stock is ready, so callers must check for null before instantiating from
        /// it.
        /// </summary>
        internal static GameObject Template => Stock.Ready ? Stock.Templates[0] : null;

        internal static void Warm() => Stock.Warm();

        internal static void Tick() => Stock.Tick();
    }
}
