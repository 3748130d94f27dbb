/*
 * Holds the Final Ascent run state and takes over the kiosk's island load for the two pass
 * entries. On the host, the load prefix builds the variants line, refuses the start if a chain or
 * rise check fails, and sends seed and variants to every client. It then publishes room state and
 * starts the load with the marker plus the difficulty as the ascent. The begin-load prefix runs on
 * every client: it resets per-run state, decides from the ascent alone whether this is a Final
 * Ascent run, and hands the game the plain grade instead of the marker. SeedSync is attached to
 * each kiosk so clients can receive the seed RPC.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
internal static class FinalAscent
{
	internal static bool Active { get; set; }
	internal static int Seed { get; set; }
	internal const int AscentMarker = 1337;

	private const int MarkerSpan = 64;

	internal static bool Marked(int ascent)
	{
		// Example: marker+3 is marked and has grade 3; marker-5 is still marked but its grade is
		// clamped to -1.
		return ascent >= AscentMarker - 8 && ascent <= AscentMarker + MarkerSpan;
	}

	internal static int GradeOf(int ascent)
	{
		return Mathf.Clamp(ascent - AscentMarker, -1, MarkerSpan);
	}

	#region Summit Builder
	internal const int BuilderEntry = 7331;
	internal const string SceneName = "WilIsland";
	#endregion
}

/// Delivers the run seed and variants from the host to every client.
public class FinalAscentSeedSync : MonoBehaviour
{
	[PunRPC]
	public void RPC_FinalAscentSetup(int seed, string variants)
	{
		// Sent to RpcTarget.All, so the host adopts the same seed and variants through this path
		// as the guests.
		FinalAscent.Seed = seed;
		FinalAscentSetup.Adopt(variants);
		FinalAscentChain.Unlatch();
		FinalAscentDelivery.ForgetLocalPackage();
		Plugin.Log.LogInfo(
		  $"[FinalAscent] Adopted from the host: seed {seed}, variants "
		  + (FinalAscentSetup.RunRandom ? "random." : variants));
	}
}

[HarmonyPatch(typeof(AirportCheckInKiosk), "Awake")]
internal static class FinalAscentSeedSyncAttachPatch
{
	private static void Postfix(AirportCheckInKiosk __instance)
	{
		// The check keeps a kiosk from getting a second SeedSync component.
		if (__instance.GetComponent<FinalAscentSeedSync>() == null)
		{
			__instance.gameObject.AddComponent<FinalAscentSeedSync>();
		}
	}
}

[HarmonyPatch(typeof(AirportCheckInKiosk), "LoadIslandMaster")]
internal static class FinalAscentLoadIslandPatch
{
	private static bool Prefix(
	  AirportCheckInKiosk __instance,
	  int ascent,
	  byte[] serializedRunSettings)
	{
		// The host never loads an unconfirmed Builder entry index. Returning false skips the game's
		// own load.
		if (ascent == FinalAscent.BuilderEntry && PhotonNetwork.IsMasterClient && !FinalAscentSetupWindow.Confirmed)
		{
			Plugin.Log.LogWarning(
			  "[FinalAscent] Start request with the Builder entry's pass index discarded.");
			return false;
		}
		// Only the two entries on the host are handled here; both load as the marker. Everything
		// else goes to the game's own method.
		if (!FinalAscentMode.IsEntry(ascent) || !PhotonNetwork.IsMasterClient)
		{
			return true;
		}
		if (!FinalAscentSetupWindow.Confirmed)
		{
			Plugin.Log.LogWarning(
			  "[FinalAscent] Guest start request for FINAL ASCENT discarded - only the host can start.");
			return false;
		}
		// Variant sources in order: the pinned map's line without centring, an empty line for the
		// daily run, otherwise the chain line for the chosen seed, falling back to swaps or the
		// full serialization.
		FinalAscentMapCache.Entry pinned =
		  FinalAscentSetupWindow.DailyRun
		  ? null : FinalAscentMapCache.Pinned;
		string variants;
		if (pinned != null)
		{
			variants = FinalAscentChain.WithoutCentring(pinned.Variants);
		}
		else if (FinalAscentSetupWindow.DailyRun)
		{
			variants = "";
		}
		else
		{
			variants = FinalAscentSetup.ChainLine(FinalAscentSetup.ChosenSeed)
			  ?? (FinalAscentSetup.RandomVariants
			  ? FinalAscentSetup.SerializeSwaps()
			  : FinalAscentSetup.Serialize());
		}
		// A null chain means the line is not a Builder chain, and the chain checks are skipped;
		// each false return cancels the start with nothing loaded.
		List<ChainBlock> chain = FinalAscentChain.FromLine(variants);
		if (chain != null && !FinalAscentChain.AllKnow(chain))
		{
			return false;
		}
		if (chain != null
		  && !FinalAscentChain.RoomFits(
		  chain, false, out string focus, out string cap))
		{
			return false;
		}
		if (chain != null
		  && FinalAscentChain.HasHidden(variants)
		  && !FinalAscentChain.AllKnowLevel(
		  17, "chain.oldplayers"))
		{
			return false;
		}
		if (pinned == null && !FinalAscentSetupWindow.DailyRun)
		{
			// Rises are requested only for the host's own choices, never for a pinned map or the
			// daily run.
			variants = FinalAscentModBiomes.AskRises(
			  variants, FinalAscentSetup.ChosenSeed);
		}
		if (FinalAscentModBiomes.HasRise(variants))
		{
			if (!FinalAscentChain.AllKnowLevel(
			  5,
			  chain != null ? "chain.oldplayers" : "swap.oldplayers"))
			{
				return false;
			}
		}

		FinalAscent.Seed = FinalAscentSetup.ChosenSeed;
		Plugin.Log.LogInfo(
		  $"[FinalAscent] Loading {FinalAscent.SceneName} for Final Ascent, "
		  + $"Seed={FinalAscent.Seed}"
		  + (chain != null ? $", TFA Builder {FinalAscentChain.Format(chain)}." : "."));

		// Sent on the same view before the load RPC, so clients hold the seed and variants when
		// the island load begins.
		__instance.photonView.RPC(
		  "RPC_FinalAscentSetup", RpcTarget.All,
		  FinalAscent.Seed, variants);
		FinalAscentRoom.Publish(FinalAscent.Seed, variants);
		// A pending custom run loads at the bare marker, difficulty 0.
		int difficulty = FinalAscentCustomRun.Pending
		  ? 0 : FinalAscentDifficulty.Chosen;
		FinalAscentDifficulty.Publish(difficulty);
		FinalAscentCustomRun.Publish();
		FinalAscentDaily.Publish(
		  FinalAscentSetupWindow.DailyRun,
		  FinalAscentSetupWindow.DailyApocalypse);
		__instance.photonView.RPC(
		  "BeginIslandLoadRPC", RpcTarget.All,
		  FinalAscent.SceneName,
		  FinalAscent.AscentMarker + difficulty,
		  serializedRunSettings);
		return false;
	}
}

[HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
internal static class FinalAscentBeginLoadPatch
{
	private static void Prefix(string sceneName, ref int ascent)
	{
		// Normal ascents fall outside the marked range, so any client infers Final Ascent from the
		// ascent number alone.
		FinalAscent.Active = FinalAscent.Marked(ascent);

		FinalAscentChain.Unlatch();
		FinalAscentBuilder.ForgetChain();
		FinalAscentModBiomes.ForgetRises();
		FinalAscentRoom.ForgetLocal();
		FinalAscentRoom.Commanded(FinalAscent.Active);

		FinalAscentUnlockPopups.RunStarts();
		FinalAscentDailyRun.NewRun();
		FinalAscentTitleOnce.Forget();

		if (PhotonNetwork.IsMasterClient
		  && PhotonNetwork.InRoom
		  && FinalAscentContinue.RoomRestored)
		{
			// Setting a Photon room property to null removes it.
			PhotonNetwork.CurrentRoom.SetCustomProperties(
			  new ExitGames.Client.Photon.Hashtable { { "FAq", null } });
		}

		if (!FinalAscent.Active)
		{
			FinalAscentRoom.ClearRoom("a normal run starts");
			FinalAscentDifficulty.Announce(ascent);
			return;
		}

		// The loading screen waits for this run's mountain, not the last one.
		FinalAscentBuilder.Unready();

		// The ascent is passed by ref, so the game carries on with the grade: marker+2 loads as
		// ascent 2.
		ascent = FinalAscent.GradeOf(ascent);
		FinalAscentDifficulty.Announce(ascent);
		Plugin.Log.LogInfo(
		  "[FinalAscent] Run marked as Final Ascent, difficulty "
		  + FinalAscentDifficulty.TitleOf(ascent) + " (Ascent " + ascent + ").");
	}
}
}
