using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Catch-up for the starting curse. When the player's character spawns in a Final Ascent run with a
/// flavour that skipped the wake-up scene on a fresh start, any part of the starting curse that is
/// missing is added, and the late grant is logged.
/// </summary>
[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnMyPlayerCharacter))]
internal static class FinalAscentCurseRepair
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Runs after every local spawn; the grant happens only on a fresh start of a marked run, never
    /// for a late joiner or a stage past the first.
    /// </summary>
    private static void Postfix(CharacterSpawner.SpawnFlavor spawnFlavor, Character __result)
    {
        try
        {
            if (!FinalAscent.Active || __result == null)
            {
                return;
            }
            // These flavours are left alone: the wake-up scene covers them.
            if (spawnFlavor == CharacterSpawner.SpawnFlavor.FromSurface)
            {
                return;
            }
            if (spawnFlavor == CharacterSpawner.SpawnFlavor.NormalWithCurses)
            {
                return;
            }
            // A late joiner or a later stage is no fresh start, so it must not receive the
            // starting curse again.
            if (FinalAscentRoom.JoinedLate || FinalAscentRoom.Stage > 0)
            {
                Plugin.Detail(Tag + " Spawn as " + spawnFlavor + " - no fresh start, so no starting curse either.");
                return;
            }

            // Zero or less means this ascent has no starting curse, so nothing is added.
            float curse = Ascents.startingCurse;
            if (curse <= 0f)
            {
                return;
            }
            var afflictions = __result.refs?.afflictions;
            if (afflictions == null)
            {
                return;
            }
            float have = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
            // Only the shortfall is added: with a curse of 0.50 and 0.20 already held, 0.30 is
            // added, and the total never exceeds the target.
            if (have >= curse)
            {
                return;
            }
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, curse - have);
            Plugin.Log.LogWarning(Tag + " STARTING CURSE APPLIED LATE: the spawn flavor "
                + "was '" + spawnFlavor + "', so the beach wake-up scene did not run - and "
                + "only it grants the curse. Fresh start at Ascent " + Ascents.currentAscent
                + ", so " + curse.ToString("F2") + " was set (before "
                + have.ToString("F2") + "). The line above names the spawn point at fault.");
        }
        catch (System.Exception error)
        {
            // A failure here is only logged, so the spawn itself still completes.
            Plugin.Log.LogWarning(Tag + " Starting curse catch-up: " + error.Message);
        }
    }
}

/// <summary>
/// The grapple hook, handed over after the player actually exists.
///
/// In grapple mode of a Final Ascent run, the spawned character is watched until it has stood on
/// the ground, awake, for five seconds in a row; then the golden hook is spawned in hand unless the
/// inventory, the hand or the backpack already holds one.
/// </summary>
[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnMyPlayerCharacter))]
internal static class FinalAscentGrappleRepair
{
    private const string Tag = "[FinalAscent]";

    // Reflected once: on a build without the method the repair simply isn't applied.
    private static readonly System.Reflection.MethodInfo InHand = AccessTools.Method(
        typeof(CharacterItems),
        "SpawnItemInHand",
        new[] { typeof(string) });

    private static void Postfix(CharacterSpawner.SpawnFlavor spawnFlavor, Character __result)
    {
        try
        {
            // Setting value 1 is taken as grapple mode; without the reflected method there is
            // nothing to call.
            if (!FinalAscent.Active || __result == null || RunSettings.GetValue(RunSettings.SETTINGTYPE.Hook) != 1
                || InHand == null)
            {
                return;
            }
            // The coroutine runs on the character, which outlives the spawn call.
            __result.StartCoroutine(Give(__result));
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogWarning(Tag + " Grapple hook catch-up: " + error.Message);
        }
    }

    private static System.Collections.IEnumerator Give(Character me)
    {
        // Hold on the ground: the streak resets on any airborne or passed-out frame.
        float grounded = 0f;
        // The streak must reach five seconds without a break; at 60 frames per second that is
        // about 300 frames in a row, and one airborne or passed-out frame starts it over at zero.
        while (me != null && grounded < 5f)
            { grounded = me.data != null && me.data.isGrounded && me.data.passedOutOnTheBeach <= 0f
                ? grounded + Time.deltaTime : 0f; yield return null; }
        // The character may have been destroyed or died while waiting, so it is checked again
        // before anything is given.
        if (me == null || me.data == null || me.data.dead || me.refs?.items == null)
        {
            yield break;
        }
        // The check keeps a second hook from being given when the player already carries one.
        if (Has(me))
        {
            Plugin.Log.LogInfo(Tag + " Grapple mode: golden hook is already in the inventory.");
            yield break;
        }

        InHand.Invoke(me.refs.items, new object[] { RunSettings.GRAPPLE_MODE_ITEM });
        Plugin.Log.LogInfo(Tag + " Grapple mode: golden hook handed over afterwards.");
    }

    private static bool Has(Character me)
    {
        string wanted = RunSettings.GRAPPLE_MODE_ITEM;
        var player = me.player;
        if (player == null)
        {
            return false;
        }
        foreach (var slot in player.itemSlots)
        {
            if (slot != null && slot.GetPrefabName() == wanted)
            {
                return true;
            }
        }
        // Slot 250 is read as the hand, apart from the ordinary item slots.
        var hand = player.GetItemSlot((byte)250);
        if (hand != null && hand.GetPrefabName() == wanted)
        {
            return true;
        }
        var pack = player.backpackSlot;
        // The backpack's contents are searched only when it is present and its data holds the item
        // slot entry.
        if (pack != null && !pack.IsEmpty() && pack.data != null
            && pack.data.TryGetDataEntry(DataEntryKey.BackpackItemSlots, out BackpackData contents))
        {
            foreach (var slot in contents.itemSlots)
            {
                if (slot != null && slot.GetPrefabName() == wanted)
                {
                    return true;
                }
            }
        }
        return false;
    }
}
