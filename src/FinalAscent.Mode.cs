/*
 * Adds two extra entries to the boarding pass past the game's ascents, the Final Ascent marker and
 * the Builder entry. The UpdateAscent prefix remaps the index the pass's arrows produce, then
 * writes the title for these two itself and skips the game's method; every other index goes to the
 * game. The StartGame prefix opens the setup window instead of starting, until that window is
 * confirmed. Custom runs never count as chosen.
 */
using System.Reflection;
using HarmonyLib;
using Zorro.Core;
using UnityEngine;

namespace TrueFinalAscent
{
internal static class FinalAscentMode
{
	private static readonly MethodInfo UpdateAscentMethod =
	  AccessTools.Method(typeof(BoardingPass), "UpdateAscent");

	internal static int HighestOffered()
	{
		int game = Zorro.Core.Singleton<AchievementManager>.Instance != null
		  ? Zorro.Core.Singleton<AchievementManager>.Instance.GetMaxAscent() : 0;
		// Offers no ascent above either the mod's highest or the game's unlocked maximum; 0 when
		// the achievement manager is missing.
		return Mathf.Min(FinalAscentDifficulty.Highest, game);
	}

	internal static void Refresh(BoardingPass pass)
	{
		// Runs through reflection so the prefix below applies too; does nothing if the method was
		// not found.
		UpdateAscentMethod?.Invoke(pass, null);
	}

	internal static bool IsChosen(BoardingPass pass)
	{
		return pass != null
		  && IsEntry(pass.ascentIndex)
		  && !RunSettings.IsCustomRun;
	}

	internal static bool IsBuilder(BoardingPass pass)
	{
		return pass != null
		  && pass.ascentIndex == FinalAscent.BuilderEntry
		  && !RunSettings.IsCustomRun;
	}

	internal static bool IsEntry(int index)
	{
		return index == FinalAscent.AscentMarker
		  || index == FinalAscent.BuilderEntry;
	}
}

/// The pass's arrows step past the game's last ascent onto FINAL ASCENT, then BUILDER, and back.
[HarmonyPatch(typeof(BoardingPass), "UpdateAscent")]
internal static class FinalAscentPassEntries
{
	[HarmonyPriority(Priority.First)]
	private static bool Prefix(BoardingPass __instance)
	{
		int last = FinalAscentDifficulty.Highest, i = __instance.ascentIndex;
		// With last = L, stepping right from L lands on L+1, which becomes the marker; right again
		// gives the Builder entry, which stays put on further right steps; left from Builder
		// returns to the marker, and left from the marker returns to L.
		if (i == last + 1 || i == FinalAscent.BuilderEntry - 1) i = FinalAscent.AscentMarker;
		else if (i == FinalAscent.AscentMarker + 1 || i == FinalAscent.BuilderEntry + 1) i = FinalAscent.BuilderEntry;
		else if (i == FinalAscent.AscentMarker - 1) i = last;
		__instance.ascentIndex = i;
		if (!FinalAscentMode.IsEntry(i)) return true;
		__instance.ascentTitle.text = FinalAscentText.Get(i == FinalAscent.BuilderEntry ? "builder.mode.title" : "mode.title");
		return false;
	}
}

/// Start on a Final Ascent entry opens the setup window; its own Start comes back here confirmed.
[HarmonyPatch(typeof(BoardingPass), "StartGame")]
internal static class FinalAscentPassSetup
{
	[HarmonyPriority(Priority.First)]
	private static bool Prefix(BoardingPass __instance)
	{
		if (FinalAscentSetupWindow.Confirmed || !FinalAscentMode.IsChosen(__instance)) return true;
		FinalAscentSetupWindow.Show(__instance);
		return false;
	}
}
}
