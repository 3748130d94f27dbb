/*
 * Harmony prefixes skip lava heating and pushing, waterfall pushes and moving lava while
 * FinalAscentShockFrostIce.Solid is true, and let the originals run otherwise. While frozen, lava
 * Update only runs the idol test when a local character exists.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
	[HarmonyPatch(typeof(Lava), "Update"), HarmonyPriority(Priority.VeryHigh)]
	internal static class FinalAscentShockFrostLavaHeat
	{
		/// <summary>
		/// Harmony calls Prepare before patching, so FinalAscentShockFrost is wired first;
		/// returning true keeps the patch applied.
		/// </summary>
		private static bool Prepare() { FinalAscentShockFrost.Wire(); return true; }
		private static bool Prefix(Lava __instance)
		{
			if (!FinalAscentShockFrostIce.Solid) return true;
			if (Character.localCharacter != null) FinalAscentShockFrostLava.TestIdols(__instance);
			// Returning false skips the original Lava.Update while frozen.
			return false;
		}
	}

	[HarmonyPatch(typeof(Lava), "FixedUpdate"), HarmonyPriority(Priority.VeryHigh)]
	internal static class FinalAscentShockFrostLavaPush
	{
		private static bool Prefix() { return !FinalAscentShockFrostIce.Solid; }
	}
	[HarmonyPatch(typeof(WaterfallPusher), "OnTriggerEnter"), HarmonyPriority(Priority.VeryHigh)]
	internal static class FinalAscentShockFrostFallPusher
	{
		private static bool Prefix() { return !FinalAscentShockFrostIce.Solid; }
	}
	[HarmonyPatch(typeof(WaterfallTrigger), "OnTriggerStay"), HarmonyPriority(Priority.VeryHigh)]
	internal static class FinalAscentShockFrostFallStream
	{
		private static bool Prefix() { return !FinalAscentShockFrostIce.Solid; }
	}
	[HarmonyPatch(typeof(MovingLava), "Update")]
	internal static class FinalAscentShockFrostLavaStand
	{
		private static bool Prefix() { return !FinalAscentShockFrostIce.Solid; }
	}
}
