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

	/// <summary>
	/// The lower of the mod's highest difficulty and the game's max ascent. It is 0 when there is
	/// no AchievementManager.
	/// </summary>
	internal static int HighestOffered()
	{
		int game = Zorro.Core.Singleton<AchievementManager>.Instance != null
		  ? Zorro.Core.Singleton<AchievementManager>.Instance.GetMaxAscent() : 0;
		return Mathf.Min(FinalAscentDifficulty.Highest, game);
	}

	internal static void Refresh(BoardingPass pass)
	{
		// Does nothing if UpdateAscent was not found by reflection.
		UpdateAscentMethod?.Invoke(pass, null);
	}

	/// <summary>
	/// Custom runs never count as this mode.
	/// </summary>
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
}
