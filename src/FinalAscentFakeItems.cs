/*
 * While the mod is active, asks the display piece manager to refresh its list. It then gives every
 * FakeItem in the scene, inactive ones included, an index equal to its position when scene paths
 * are sorted ordinally, and logs the count and the first path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // Display pieces are numbered by scene path, so every machine agrees on their order.
    internal static class FinalAscentFakeItems
    {
        private const string Tag = "[FinalAscent]";

        internal static void Renumber()
        {
            if (!FinalAscent.Active) return;
            try
            {
                if (FakeItemManager.Instance != null) FakeItemManager.Instance.RefreshList();
            }
            catch (Exception e)
            {
                // A failed refresh is only logged, and the numbering below still runs.
                Plugin.Log.LogWarning(Tag + " Display piece list could not be filled: " + e.Message);
            }

            List<KeyValuePair<string, FakeItem>> pieces = new List<KeyValuePair<string, FakeItem>>();
            foreach (FakeItem item in UnityEngine.Object.FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (item == null) continue;
                string path;
                try { path = FinalAscentDelivery.ScenePathOf(item.transform); }
                catch { path = item.name; }
                pieces.Add(new KeyValuePair<string, FakeItem>(path, item));
            }
            // Ordinal comparison ignores culture, so every machine sorts the same keys into the
            // same order; for example "A/B" sorts before "A/b" because 'B' is 66 and 'b' is 98.
            pieces.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            for (int i = 0; i < pieces.Count; i++) pieces[i].Value.index = i;

            string first = pieces.Count > 0 ? "0 = '" + pieces[0].Key + "'" : "keine";
            Plugin.Log.LogInfo($"{Tag} Display piece numbers assigned by path: {pieces.Count} pieces " + "(" + first + "). Same order on every machine - otherwise a grab on the master pulls the wrong compartment.");
        }
    }
}
