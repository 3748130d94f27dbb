/*
 * Logs the local player's item movements through FinalAscentModLog.Moved while
 * FinalAscentTrace.Noting is true. Pick, drop and fed patches are prefixes, so they read slots and
 * items before the game's method runs. Stash and give take a Stashed snapshot of the selected slot
 * in a prefix, pass it to the postfix through Harmony's __state, and log only if the item actually
 * left. The Item.Interact prefix records the guid of an item taken from the player's own worn
 * backpack, so the pickup that follows is not logged as a pick. Each patch wraps its work in a
 * try/catch that discards exceptions.
 */
using System;
using HarmonyLib;
using Photon.Pun;

namespace TrueFinalAscent;

/// <summary>Optional item recorder: the local player's picks, drops, stashes, gives and feeds.</summary>
internal static class FinalAscentTraceItems
{
	/// <summary>
	/// Field accessors for the private character fields of CharacterItems and
	/// CharacterBackpackHandler.
	/// </summary>
	internal static readonly AccessTools.FieldRef<CharacterItems, Character> ItemsOwner = AccessTools.FieldRefAccess<CharacterItems, Character>("character");
	internal static readonly AccessTools.FieldRef<CharacterBackpackHandler, Character> Wearer = AccessTools.FieldRefAccess<CharacterBackpackHandler, Character>("character");

	/// <summary>
	/// Returns the owning character only when tracing is on and the owner is local and has a
	/// player. Callers treat null as "do not log".
	/// </summary>
	internal static Character Own(CharacterItems items)
	{
		if (items == null || !FinalAscentTrace.Noting)
		{
			return null;
		}
		Character owner = ItemsOwner(items);
		if (owner == null || !owner.IsLocal || owner.player == null)
		{
			return null;
		}
		return owner;
	}

	/// <summary>
	/// Logs only a non-empty slot with a prefab.
	/// </summary>
	internal static void Slot(string kind, ItemSlot slot)
	{
		if (slot != null && !slot.IsEmpty() && slot.prefab != null)
		{
			FinalAscentModLog.Moved(kind, FinalAscentModLog.NameOf(slot.prefab), slot.data);
		}
	}

	/// <summary>
	/// Snapshots the local interactor's selected slot: the slot object, the data reference
	/// currently in it, and the item name. Returns null when nothing loggable is selected.
	/// </summary>
	internal static Stashed Before(Character interactor)
	{
		if (interactor == null || !interactor.IsLocal || interactor.player == null || interactor.refs == null || interactor.refs.items == null || !FinalAscentTrace.Noting)
		{
			return null;
		}
		CharacterItems items = interactor.refs.items;
		if (items.currentSelectedSlot.IsNone)
		{
			return null;
		}
		ItemSlot slot = interactor.player.GetItemSlot(items.currentSelectedSlot.Value);
		if (slot == null || slot.IsEmpty() || slot.prefab == null)
		{
			return null;
		}
		return new Stashed { Slot = slot, Data = slot.data, Name = FinalAscentModLog.NameOf(slot.prefab) };
	}

	/// <summary>
	/// Logs when the slot is now empty or holds a different data object. Because the comparison is
	/// by reference, a replaced data object also counts as a move.
	/// </summary>
	internal static void After(string kind, Stashed before)
	{
		if (before == null)
		{
			return;
		}
		if (before.Slot.IsEmpty() || !ReferenceEquals(before.Slot.data, before.Data))
		{
			FinalAscentModLog.Moved(kind, before.Name, before.Data);
		}
	}

	/// <summary>
	/// Prefix-to-postfix handoff for one stash or give call.
	/// </summary>
	internal sealed class Stashed
	{
		internal ItemSlot Slot;
		internal ItemInstanceData Data;
		internal string Name;
	}
}

[HarmonyPatch(typeof(Item), "Interact")]
internal static class FinalAscentTracePickOwnPack
{
	/// <summary>Guid of an item the local player is taking out of the backpack they wear.</summary>
	internal static Guid Taken = Guid.Empty;

	private static void Prefix(Item __instance, Character interactor)
	{
		try
		{
			// Cleared on every Interact so a stale guid cannot suppress a later, unrelated pick.
			Taken = Guid.Empty;
			if (__instance == null || interactor == null || !interactor.IsLocal || !FinalAscentTrace.Noting || __instance.itemState != ItemState.InBackpack || __instance.backpackReference.IsNone || __instance.data == null)
			{
				return;
			}
			// Item2 of the backpackReference tuple holds the backpack reference.
			BackpackReference pack = __instance.backpackReference.Value.Item2;
			// Only a backpack that is equipped and whose view belongs to the interactor counts as
			// the player's own.
			if (pack.type == BackpackReference.BackpackType.Equipped && pack.view != null && pack.view.GetComponent<Character>() == interactor)
			{
				Taken = __instance.data.guid;
			}
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
internal static class FinalAscentTracePick
{
	private static void Prefix(CharacterItems __instance, byte slotID)
	{
		try
		{
			Character owner = FinalAscentTraceItems.Own(__instance);
			if (owner == null)
			{
				return;
			}
			ItemSlot slot = owner.player.GetItemSlot(slotID);
			// Taken is consumed once here, whether or not it matches.
			Guid taken = FinalAscentTracePickOwnPack.Taken;
			FinalAscentTracePickOwnPack.Taken = Guid.Empty;
			// The pick is skipped only when the slot's item guid equals the item just taken from
			// the player's own backpack.
			if (taken == Guid.Empty || slot == null || slot.data == null || slot.data.guid != taken)
			{
				FinalAscentTraceItems.Slot("pick", slot);
			}
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
internal static class FinalAscentTraceDrop
{
	private static void Prefix(CharacterItems __instance, ItemInstanceData itemInstanceData)
	{
		try
		{
			Character owner = FinalAscentTraceItems.Own(__instance);
			// Drops the currently held item, preferring the data passed to the RPC over the item's
			// own data when both exist.
			Item item = owner != null && owner.data != null ? owner.data.currentItem : null;
			if (item != null)
			{
				FinalAscentModLog.Moved("drop", FinalAscentModLog.NameOf(item), itemInstanceData ?? item.data);
			}
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(CharacterItems), "DropItemFromSlotRPC")]
internal static class FinalAscentTraceDropSlot
{
	private static void Prefix(CharacterItems __instance, byte slotID)
	{
		try
		{
			Character owner = FinalAscentTraceItems.Own(__instance);
			if (owner != null)
			{
				// As a prefix, this reads the slot before DropItemFromSlotRPC runs.
				FinalAscentTraceItems.Slot("drop", owner.player.GetItemSlot(slotID));
			}
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(Backpack), "Stash")]
internal static class FinalAscentTraceStash
{
	private static void Prefix(Character interactor, out FinalAscentTraceItems.Stashed __state)
	{
		__state = null;
		try
		{
			__state = FinalAscentTraceItems.Before(interactor);
		}
		catch (Exception)
		{
		}
	}

	private static void Postfix(FinalAscentTraceItems.Stashed __state)
	{
		try
		{
			// Stashing into a backpack from the player's own hand is logged as a drop.
			FinalAscentTraceItems.After("drop", __state);
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(CharacterBackpackHandler), "StashInBackpack")]
internal static class FinalAscentTraceGive
{
	private static void Prefix(CharacterBackpackHandler __instance, Character interactor, out FinalAscentTraceItems.Stashed __state)
	{
		__state = null;
		try
		{
			// Only stashing into a backpack worn by someone other than the interactor is logged,
			// as a give.
			if (__instance != null && FinalAscentTraceItems.Wearer(__instance) != interactor)
			{
				__state = FinalAscentTraceItems.Before(interactor);
			}
		}
		catch (Exception)
		{
		}
	}

	private static void Postfix(FinalAscentTraceItems.Stashed __state)
	{
		try
		{
			FinalAscentTraceItems.After("give", __state);
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(Character), "GetFedItemRPC")]
internal static class FinalAscentTraceFed
{
	private static void Prefix(Character __instance, int itemPhotonID)
	{
		try
		{
			if (__instance == null || !__instance.IsLocal || !FinalAscentTrace.Noting)
			{
				return;
			}
			// Resolves the fed item from its Photon view id; an unknown id logs nothing.
			PhotonView view = PhotonView.Find(itemPhotonID);
			Item item = view != null ? view.GetComponent<Item>() : null;
			if (item != null)
			{
				FinalAscentModLog.Moved("fed", FinalAscentModLog.NameOf(item), item.data);
			}
		}
		catch (Exception)
		{
		}
	}
}
