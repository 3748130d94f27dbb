using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>Sets up the Apocalypse panel on the Expedition boarding pass and
    /// tints the pass, leaving the player name, the player list and the reward
    /// in their own colours.</summary>
    [HarmonyPatch(typeof(BoardingPass), "UpdateAscent")]
    internal static class FinalAscentApocalypsePassPatch
    {
        /// <summary>
        /// Runs after the other UpdateAscent patches, so graphics that they add are already present
        /// when the pass is registered.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(BoardingPass __instance)
        {
            FinalAscentApocalypsePanel.Ensure(__instance);
            var extra = new List<Component>();
            extra.Add(__instance.playerName);
            if (__instance.players != null) extra.AddRange(__instance.players);
            extra.Add(__instance.rewardImage);
            // The reward is held back by its transform, so every child under it keeps its colour
            // as well.
            if (__instance.reward != null) extra.Add(__instance.reward.transform);
            FinalAscentAccent.AddRoot(__instance.transform, extra.ToArray());
        }
    }
}
