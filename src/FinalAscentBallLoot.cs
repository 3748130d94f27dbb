using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// In the whole Cactus Ball mode no climbing aid spawns - rope spools, rope and vine shooters,
/// climbing spikes and magic beans are of no use to the ball.  Each one a spawner picks is swapped
/// for a non-climbing item drawn from the spawner's own pool, falling back to the general pool;
/// with nothing to swap to, the slot stays empty.  The game's loot table is never edited.
/// </summary>
[HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
[HarmonyAfter("com.github.modauthor.UnnamedProducts")]
static class FinalAscentBallLoot
{
	private const string Tag = "[FinalAscent]";
	private const int Draws = 8;

	private static readonly MethodInfo PoolOf =
		AccessTools.Method(typeof(Spawner), "GetSpawnPool");
	private static readonly Dictionary<GameObject, bool> Climbs =
		new();
	/// <summary>
	/// The scene handle and swap count let the log reset once per scene.
	/// </summary>
	private static int _scene = -1, _swapped;
	/// <summary>
	/// An empty taken list, so a single swap never rejects an item as already used.
	/// </summary>
	private static readonly List<GameObject> Empty = new();

	/// <summary>One pick swapped, if it is a climbing aid.</summary>
	internal static GameObject Swap(GameObject pick, SpawnPool pool)
	{
		if (!FinalAscentBallMode.Whole || !Climbing(pick))
		{
			return pick;
		}
		// The spawner's pool first, then the general pool; null leaves the slot empty.
		GameObject now = Draw(pool, Empty, true) ?? Draw(SpawnPool.Resources, Empty, true);
		Note(pick, now);
		return now;
	}

	static void Postfix(Spawner __instance, bool canRepeat, ref List<GameObject> __result)
	{
		if (__result == null || __result.Count == 0 || __instance == null || !FinalAscentBallMode.Whole)
		{
			return;
		}
		List<GameObject> swapped = null;
		for (int i = 0; i < __result.Count; i++)
		{
			if (Climbing(__result[i]))
			{
				// The list is copied only on the first swap, so results without climbing aids come
				// back untouched.
				swapped ??= new List<GameObject>(__result);
				// Earlier picks, swapped ones included, count as taken, so repeats are avoided
				// when the spawner forbids them.
				GameObject now = Other(__instance, swapped, canRepeat);
				Note(swapped[i], now);
				swapped[i] = now;
			}
		}
		if (swapped != null)
		{
			__result = swapped;
		}
	}

	private static bool Climbing(GameObject prefab)
	{
		if (prefab == null) return false;
		// Results are cached per prefab, so each prefab's components are checked once.
		if (!Climbs.TryGetValue(prefab, out var yes))
		{
			yes = prefab.GetComponent<RopeSpool>() != null
			   || prefab.GetComponent<RopeShooter>() != null
			   || prefab.GetComponent<VineShooter>() != null
			   || prefab.GetComponent<ClimbingSpikeComponent>() != null
			   || prefab.GetComponent<MagicBean>() != null;
			Climbs[prefab] = yes;
		}
		return yes;
	}

	private static GameObject Other(Spawner spawner, List<GameObject> taken, bool canRepeat)
	{
		SpawnPool pool = Pool(spawner);
		GameObject drawn = Draw(pool, taken, canRepeat);
		// Falls back to the general pool only when it isn't already the one just drawn from.
		if (drawn == null && pool != SpawnPool.Resources)
		{
			return Draw(SpawnPool.Resources, taken, canRepeat);
		}
		return drawn;
	}

	/// <summary>
	/// The first non-climbing item of one draw from the pool that isn't taken yet, else the first
	/// non-climbing one that is; null when the draw fails or holds nothing else.
	/// </summary>
	private static GameObject Draw(SpawnPool pool, List<GameObject> taken, bool canRepeat)
	{
		if (pool == SpawnPool.Null) return null;
		List<GameObject> items;
		try
		{
			// Eight items per draw give several chances of finding a non-climbing one; a failing
			// draw counts as none.
			items = LootData.GetRandomItems(pool, Draws, true, null);
		}
		catch (Exception)
		{
			return null;
		}
		GameObject repeat = null;
		for (int i = 0; items != null && i < items.Count; i++)
		{
			GameObject o = items[i];
			if (o == null || Climbing(o))
			{
				continue;
			}
			if (canRepeat || !taken.Contains(o))
			{
				return o;
			}
			// A taken item is kept as the last resort, so a slot stays filled when everything
			// drawn was already used.
			repeat ??= o;
		}
		return repeat;
	}

	private static SpawnPool Pool(Spawner spawner)
	{
		if (spawner.spawnMode == Spawner.SpawnMode.SpawnPool)
		{
			return spawner.spawnPool;
		}
		if (spawner.spawnMode == Spawner.SpawnMode.BiomeSpawnPool && PoolOf != null)
		{
			// The game's own GetSpawnPool(), called privately.
			try { return (SpawnPool)PoolOf.Invoke(spawner, null); } catch (Exception) { }
		}
		// Any other spawn mode, or a failed private call, uses the general pool.
		return SpawnPool.Resources;
	}

	/// <summary>The first swap of a scene is logged; the rest stay quiet.</summary>
	private static void Note(GameObject was, GameObject now)
	{
		int scene = SceneManager.GetActiveScene().handle;
		if (scene != _scene)
		{
			_scene = scene;
			_swapped = 0;
		}
		// The post-increment logs only when the count was zero, the first swap of the scene.
		if (_swapped++ == 0)
		{
			Plugin.Log.LogInfo($"{Tag} Cactus Ball mode: climbing aid '{was.name}' swapped for " +
				$"'{(now != null ? now.name : "nothing")}' (further swaps in this scene stay quiet).");
		}
	}
}
