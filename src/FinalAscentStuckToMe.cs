using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The game's stuck-items check reads the global static list
/// ALL_STUCK_ITEMS, which holds every stuck item in the scene.
///
/// While a gift ball is among the stuck items, the list is swapped for
/// one holding only the items stuck to the local player for the
/// duration of the check. A finalizer puts the full list back.
/// </summary>
[HarmonyPatch(typeof(Interaction), nameof(Interaction.TestItemsStuckToMe))]
internal static class FinalAscentStuckToMe
{
    private static readonly List<StickyItemComponent> Own = new();
    private static List<StickyItemComponent> _all;

    private static void Prefix()
    {
        // Cleared first so a call that returns early leaves the finalizer nothing to restore.
        _all = null;
        var me = Character.localCharacter;
        var all = StickyItemComponent.ALL_STUCK_ITEMS;
        if (me == null || all == null || all.Count == 0)
        {
            return;
        }

        var gifted = false;
        Own.Clear();
        foreach (var s in all)
        {
            if (s == null)
            {
                continue;
            }
            gifted |= s.GetComponentInParent<FinalAscentGiftBall>() != null;
            if (s.stuckToCharacter == me)
            {
                Own.Add(s);
            }
        }

        // Without a gift ball, or when every stuck item is already the local player's, the global
        // list is left as is.
        if (!gifted || Own.Count == all.Count)
        {
            return;
        }
        // The full list is kept so the finalizer can put it back even if the check throws.
        _all = all;
        StickyItemComponent.ALL_STUCK_ITEMS = Own;
    }

    /// <summary>
    /// Runs after the check whether or not it threw, and hands any exception on unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        if (_all != null)
        {
            StickyItemComponent.ALL_STUCK_ITEMS = _all;
            _all = null;
        }
        return __exception;
    }
}
