using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Display-piece numbering (FakeItem.index): every machine must give the same piece the same number, otherwise a grab
    /// on the master pulls the wrong piece elsewhere.
    /// </summary>
    internal static class FinalAscentFakeItems
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Re-numbers every FakeItem deterministically by its scene path (ordinal order), so the order is the same on
        /// every machine. The manager's list is refreshed first.
        /// </summary>
        internal static void Renumber()
        {
            if (!FinalAscent.Active) return;

            // The refresh can throw; a failed refresh is logged, and the numbering still runs over
            // the objects found in the scene.
            try { if (FakeItemManager.Instance != null) FakeItemManager.Instance.RefreshList(); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"{Tag} Display piece list could not be filled: {e.Message}"); }

            var items = new List<KeyValuePair<string, FakeItem>>();
            // Inactive pieces are included, so a piece hidden on one machine still takes its slot
            // and does not shift the others.
            foreach (FakeItem item in Object.FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (item == null) continue;
                // Falls back to the bare name when the path lookup throws; the order then rests on
                // names alone.
                string path; try { path = FinalAscentDelivery.ScenePathOf(item.transform); } catch { path = item.name; }
                items.Add(new KeyValuePair<string, FakeItem>(path, item));
            }
            // Ordinal comparison so culture settings cannot reorder the list between machines. Two
            // pieces with equal paths have no fixed order against each other.
            items.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            for (int n = 0; n < items.Count; n++) items[n].Value.index = n;
            // With no pieces the log prints the literal "keine".
            string range = items.Count > 0 ? $"0 = '{items[0].Key}'" : "keine";
            Plugin.Log.LogInfo($"{Tag} Display piece numbers assigned by path: {items.Count} pieces ({range}). Same order on every machine - otherwise a grab on the master pulls the wrong compartment.");
        }
    }
}
