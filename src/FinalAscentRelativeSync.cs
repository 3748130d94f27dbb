/*
 * Runs last on outgoing character sync data and, while On holds, sends the climb and ground
 * positions as offsets from the hip location; Absolute, called by the receiving prefix, adds the
 * hip back.
 */
using HarmonyLib;
using Unity.Mathematics;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.GetDataToWrite))]
[HarmonyPriority(Priority.Last)]
internal static class FinalAscentRelativeSync
{
	internal static bool On
	{
		get
		{
			if (FinalAscentChain.Active)
			{
				return FinalAscentPlace.InRun();
			}
			return false;
		}
	}

	private static void Postfix(ref CharacterSyncData __result)
	{
		if (On)
		{
			__result.climbPos -= __result.hipLocation;
			__result.groundPos -= __result.hipLocation;
		}
	}

	internal static void Absolute(ref CharacterSyncData data)
	{
		data.climbPos += data.hipLocation;
		data.groundPos += data.hipLocation;
	}
}
