/*
 * Harmony postfix on Character.Awake that adds an AscentSync component to any character lacking
 * one.
 */
using HarmonyLib;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(Character), "Awake")]
internal static class AscentSyncAttachPatch
{
	private static void Postfix(Character __instance)
	{
		if (__instance.GetComponent<AscentSync>() == null)
		{
			__instance.gameObject.AddComponent<AscentSync>();
		}
	}
}
