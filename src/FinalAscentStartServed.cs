/*
 * Harmony postfix on the TrySpawnItems method of Spawner and of SingleItemSpawner that logs
 * supplies spawned by spawners the start camp owns, keeping running totals of spawners and items.
 * Totals reset whenever FinalAscentStartCamp.Holder changes, and Luggage is skipped.
 */
namespace TrueFinalAscent;

[HarmonyLib.HarmonyPatch]
internal static class FinalAscentStartServed
{
	/// <summary>
	/// The holder the current totals belong to.
	/// </summary>
	private static UnityEngine.Transform _for;
	private static int _spawners;
	private static int _items;

	private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
	{
		System.Reflection.MethodBase plural = HarmonyLib.AccessTools.Method(typeof(Spawner), "TrySpawnItems");
		System.Reflection.MethodBase single = HarmonyLib.AccessTools.Method(typeof(SingleItemSpawner), "TrySpawnItems");
		if (plural != null)
		{
			yield return plural;
		}
		if (single != null)
		{
			yield return single;
		}
	}

	/// <summary>
	/// Harmony skips the whole patch when neither method exists.
	/// </summary>
	private static bool Prepare()
	{
		return HarmonyLib.AccessTools.Method(typeof(Spawner), "TrySpawnItems") != null
			|| HarmonyLib.AccessTools.Method(typeof(SingleItemSpawner), "TrySpawnItems") != null;
	}

	private static void Postfix(object __instance, System.Collections.Generic.List<Photon.Pun.PhotonView> __result)
	{
		UnityEngine.Transform holder = FinalAscentStartCamp.Holder;
		if (holder == null || __instance is Luggage)
		{
			return;
		}
		UnityEngine.Component spawner = __instance as UnityEngine.Component;
		if (spawner == null || !FinalAscentStartCamp.Camp0Owns(spawner.transform))
		{
			return;
		}
		try
		{
			// A new holder starts a new camp, so both totals restart at zero.
			if (!ReferenceEquals(_for, holder))
			{
				_for = holder;
				_spawners = 0;
				_items = 0;
			}
			int handed = __result != null ? __result.Count : 0;
			_spawners++;
			_items += handed;
			Plugin.Log.LogInfo(System.String.Format(
				"[FinalAscent] Start supply served by the master: " + "'{0}' {1} item(s) ({2} spawner(s), ", spawner.name, handed, _spawners)
				+ System.String.Format("{0} item(s) so far).", _items));
		}
		catch (System.Exception caught)
		{
			// Logging faults are caught so they never reach the patched spawn call.
			Plugin.Log.LogWarning("[FinalAscent] Start supply log: " + caught.Message);
		}
	}
}
