/*
 * Holds one final-ascent stage's biome, chain position, scene objects and link to the next stage,
 * and derives from these its exit object, its offset and what to switch off.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

internal class FinalAscentStage
{
	internal Biome.BiomeType Type;

	internal int WallKey = -1;

	internal int Ordinal = -1;

	internal ChainKind Kind;

	internal Biome.BiomeType Presence;

	internal string Title;

	internal GameObject Root;

	internal int SegmentIndex;

	internal int ChainIndex;

	internal GameObject Campfire;

	internal bool NextOwnCamp;

	internal GameObject Dressing;

	internal GameObject Terrain;

	internal bool TerrainOnly;

	internal DayNightProfile Profile;

	internal FinalAscentStage Next;

	internal Api.TfaBiomeSlot Mod;

	internal ModStageRules Rules;

	internal int Copy;

	internal bool Solo;

	/// <summary>
	/// When NextOwnCamp is set, Dressing rather than Campfire ends the stage.
	/// </summary>
	internal GameObject Exit
	{
		get
		{
			if (!NextOwnCamp)
			{
				return Campfire;
			}
			return Dressing;
		}
	}

	internal Vector3 Offset
	{
		get
		{
			// A stage with an Ordinal of zero or more in a chain build is offset by its position;
			// otherwise Presence is looked up, falling back to zero.
			if (Ordinal >= 0 && FinalAscentBuilder.ChainBuild)
			{
				return FinalAscentChain.OffsetAt(Ordinal);
			}
			if (!FinalAscentBuilder.Offsets.TryGetValue(Presence, out var value))
			{
				return Vector3.zero;
			}
			return value;
		}
	}

	internal MountainProgressHandler.ProgressPoint Point;

	internal GameObject Stays;

	internal GameObject ToDeactivate
	{
		get
		{
			// Stays wins; otherwise a terrain-only stage yields Terrain, any other Root.
			if (!(Stays != null))
			{
				if (!TerrainOnly)
				{
					return Root;
				}
				return Terrain;
			}
			return Stays;
		}
	}
}
