/*
 * Logs which item names each luggage spawned and which pool they came from, through
 * FinalAscentModLog.Looted. Results of Spawner.SpawnItems are logged only on the master client,
 * and the pool label comes from FinalAscentSupplyMark, the spawn mode, or GetSpawnPool. Items
 * respawned from item history are labelled "history". RespawnChest instances are excluded from
 * both.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>Host only: what each luggage spawned, and from which pool.</summary>
[HarmonyPatch(typeof(Spawner), "SpawnItems")]
internal static class FinalAscentTraceLoot
{
	private static readonly Func<Spawner, SpawnPool> PoolOf = AccessTools.MethodDelegate<Func<Spawner, SpawnPool>>(AccessTools.Method(typeof(Spawner), "GetSpawnPool"), null, true);

	private static void Postfix(Spawner __instance, List<Transform> spawnSpots, List<PhotonView> __result)
	{
		try
		{
			if (!(__instance is Luggage luggage) || luggage is RespawnChest || !PhotonNetwork.IsMasterClient || !FinalAscentTrace.Noting)
			{
				return;
			}
			// Precedence: supply mark first, then single-item and guidebook spawn modes, then the
			// name of the spawner's pool.
			string pool = luggage.GetComponent<FinalAscentSupplyMark>() != null ? "supply"
				: luggage.spawnMode == Spawner.SpawnMode.SingleItem ? "single"
				: luggage.spawnMode == Spawner.SpawnMode.GuidebookPage ? "guidebook"
				: PoolOf(luggage).ToString();
			// The slot count is the number of spawn spots offered, which can differ from the
			// number of items spawned.
			FinalAscentTraceLootNames.Write(luggage, pool, spawnSpots != null ? spawnSpots.Count : 0, __result);
		}
		catch (Exception)
		{
		}
	}
}

[HarmonyPatch(typeof(Peak.SpawnedItemTracker), "SpawnAndTrackFromItemHistory")]
internal static class FinalAscentTraceLootHistory
{
	private static void Postfix(Peak.SpawnedItemTracker __instance, List<PhotonView> __result)
	{
		try
		{
			if (__result == null || __instance == null || !FinalAscentTrace.Noting)
			{
				return;
			}
			Luggage luggage = __instance.GetComponent<Luggage>();
			if (luggage != null && !(luggage is RespawnChest))
			{
				// With no spawn spots available here, the slot count is the number of views
				// returned.
				FinalAscentTraceLootNames.Write(luggage, "history", __result.Count, __result);
			}
		}
		catch (Exception)
		{
		}
	}
}

internal static class FinalAscentTraceLootNames
{
	/// <summary>
	/// Reused across calls and cleared at the start of each Write.
	/// </summary>
	private static readonly List<string> Names = new List<string>();

	internal static void Write(Luggage bag, string pool, int slots, List<PhotonView> spawned)
	{
		Names.Clear();
		if (spawned != null)
		{
			foreach (PhotonView view in spawned)
			{
				// Null views and views without an Item are left out of the names.
				Item item = view != null ? view.GetComponent<Item>() : null;
				if (item != null)
				{
					Names.Add(FinalAscentModLog.NameOf(item));
				}
			}
		}
		FinalAscentModLog.Looted(FinalAscentModLog.CaseName(bag), pool, slots, Names);
	}
}
