/*
 * Two postfixes on spawning the local character fill gaps in Final Ascent runs. One tops the curse
 * up to the ascent's starting curse on a fresh start, except for Transition and Dropship spawns,
 * late joiners and later stages. The other, when the grapple mode setting is 1, waits until the
 * character has stood on the ground for five continuous seconds, not passed out on the beach. It
 * then hands over the grapple mode item unless the player already holds one. Exceptions are
 * written as warnings.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
[HarmonyPatch(typeof(CharacterSpawner), "SpawnMyPlayerCharacter")]
internal static class FinalAscentCurseRepair
{
	private const string Tag = "[FinalAscent]";

	private static void Postfix(CharacterSpawner.SpawnFlavor spawnFlavor, Character __result)
	{
		try
		{
			if (!FinalAscent.Active || __result == null)
			{
				return;
			}
			if (spawnFlavor == CharacterSpawner.SpawnFlavor.Transition)
			{
				return;
			}
			if (spawnFlavor == CharacterSpawner.SpawnFlavor.Dropship)
			{
				return;
			}
			if (FinalAscentRoom.JoinedLate || FinalAscentRoom.Stage > 0)
			{
				Plugin.Detail(
				  "[FinalAscent] Spawn as " + spawnFlavor + " - no "
				  + "fresh start, so no starting curse either.");
				return;
			}
			float already = Ascents.startingCurse;

			if (already <= 0f)
			{
				return;
			}
			if (__result.refs == null || __result.refs.afflictions == null)
			{
				return;
			}
			float current = __result.refs
			  .afflictions
			  .GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
			// Only the shortfall is added: starting 0.3 with current 0.1 adds 0.2, and a curse
			// already at or above the start adds nothing.
			if (current >= already)
			{
				return;
			}
			__result.refs.afflictions.AddStatus(
			  CharacterAfflictions.STATUSTYPE.Curse,
			  already - current,
			  false, true, true, false, false);
			Plugin.Log.LogWarning(
			  "[FinalAscent] STARTING CURSE APPLIED LATE: the spawn flavor "
			  + $"was '{spawnFlavor}', so the beach wake-up scene did not run - and "
			  + "only it grants the curse. Fresh start at Ascent "
			  + $"{Ascents.currentAscent}, so {already:F2} was set (before "
			  + $"{current:F2}). The line above names the spawn point at fault.");
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning("[FinalAscent] Starting curse catch-up: " + e.Message);
		}
	}
}

[HarmonyPatch(typeof(CharacterSpawner), "SpawnMyPlayerCharacter")]
internal static class FinalAscentGrappleRepair
{
	private const string Tag = "[FinalAscent]";

	private static readonly MethodInfo InHand = AccessTools.Method(
	  typeof(CharacterItems),
	  "SpawnItemInHand",
	  new Type[] { typeof(string) });

	private static void Postfix(
	  CharacterSpawner.SpawnFlavor spawnFlavor,
	  Character __result)
	{
		try
		{
			if (!FinalAscent.Active || __result == null)
			{
				return;
			}
			// Nothing is given when the method was not found or the grapple mode setting is
			// anything other than 1.
			if (InHand == null || RunSettings.GetValue(
			  RunSettings.SETTINGTYPE.GrappleMode, false) != 1)
			{
				return;
			}
			__result.StartCoroutine(Give(__result));
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning(
			  $"{Tag} Grapple hook catch-up: " + e.Message);
		}
	}

	private static IEnumerator Give(Character me)
	{
		float steady = 0f;
		while (me != null && steady < 5f)
		{
			// Any failed condition resets the count to zero, so the five seconds must be
			// continuous; the loop also ends once the character is destroyed.
			steady = me.data != null
			  && me.data.isGrounded
			  && me.data.passedOutOnTheBeach <= 0f
			  ? steady + Time.deltaTime
			  : 0f;
			yield return null;
		}
		// Checked again after the wait, since the character may have died or lost its references
		// meanwhile.
		if (me == null || me.data == null || me.data.dead
		  || me.refs == null || me.refs.items == null)
		{
			yield break;
		}
		if (Has(me))
		{
			Plugin.Log.LogInfo(
			  $"{Tag} Grapple mode: golden hook is already in the inventory.");
			yield break;
		}
		InHand.Invoke(
		  me.refs.items,
		  new object[] { RunSettings.GRAPPLE_MODE_ITEM });
		Plugin.Log.LogInfo(
		  $"{Tag} Grapple mode: golden hook handed over afterwards.");
	}

	private static bool Has(Character me)
	{
		string name = RunSettings.GRAPPLE_MODE_ITEM;
		Player mine = me.player;
		if (mine == null)
			return false;
		// The hook counts as present in a regular slot, the slot returned for index 250, or the
		// backpack's stored slots.
		foreach (ItemSlot slot in mine.itemSlots)
		{
			if (slot != null && slot.GetPrefabName() == name)
				return true;
		}
		ItemSlot hotbar = mine.GetItemSlot((byte) 250);
		if (hotbar != null && hotbar.GetPrefabName() == name)
			return true;
		BackpackSlot backpack = mine.backpackSlot;
		// The backpack is searched only when it is not empty and has stored item slot data.
		if (backpack != null && !backpack.IsEmpty()
		  && backpack.data != null
		  && backpack.data.TryGetDataEntry(
		  DataEntryKey.ItemSlots, out BackpackData content))
		{
			foreach (ItemSlot slot in content.itemSlots)
			{
				if (slot != null && slot.GetPrefabName() == name)
					return true;
			}
		}
		return false;
	}
}
}
