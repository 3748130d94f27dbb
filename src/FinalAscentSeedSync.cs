using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// ------------------------------------------------------------------------------------
//  Seed sync
//  The seed is chosen by the host and transmitted along with the run
//  configuration. Every other client uses the same seed.
// ------------------------------------------------------------------------------------

internal static class FinalAscent
{
    /// <summary>
    /// The ascent that marks a Final Ascent run. The host loads the island at this value plus
    /// the chosen difficulty.
    /// </summary>
    internal const int AscentMarker = 1337;

    // The highest grade a marked run can carry above the marker.
    private const int MarkerSpan = 64;

    internal const string SceneName = "WilIsland";

    /// <summary>
    /// Whether an Ascent number belongs to this mod's range (1329 through 1401).
    /// </summary>
    internal static bool Marked(int ascent) => ascent >= 1329 && ascent <= 1401;

    /// <summary>
    /// The grade of a Final Ascent run: the ascent above the marker, clamped to -1..MarkerSpan.
    /// </summary>
    internal static int GradeOf(int ascent) => Mathf.Clamp(ascent - AscentMarker, -1, MarkerSpan);

    /// <summary>
    /// Whether this run is a Final Ascent. Resolved at the run start from the ascent value.
    /// </summary>
    internal static bool Active { get; set; }

    internal static int Seed { get; set; }
}

/// <summary>
/// Receives the run's seed and chain line from the host at the moment the run starts.
/// </summary>
public class FinalAscentSeedSync : MonoBehaviour
{
    [PunRPC]
    public void RPC_FinalAscentSetup(int seed, string variants)
    {
        // Every client, the host included, stores the host's seed, so all of them build the same
        // run.
        FinalAscent.Seed = seed;
        FinalAscentSetup.Adopt(variants);
        // Per-run state from any earlier setup is cleared before the new run is built.
        FinalAscentChain.Unlatch();
        FinalAscentDelivery.ForgetLocalPackage();
        Plugin.Log.LogInfo("[FinalAscent] Adopted from the host: seed " + seed + ", variants "
            + (FinalAscentSetup.RunRandom ? "random." : variants));
    }
}

/// <summary>
/// Adds the seed sync component to the kiosk, so the setup RPC sent through the kiosk's
/// PhotonView reaches it.
/// </summary>
[HarmonyPatch(typeof(AirportCheckInKiosk), "Awake")]
internal static class FinalAscentSeedSyncAttachPatch
{
    private static void Postfix(AirportCheckInKiosk __instance)
    {
        if (__instance.GetComponent<FinalAscentSeedSync>() == null)
        {
            __instance.gameObject.AddComponent<FinalAscentSeedSync>();
        }
    }
}

[HarmonyPatch(typeof(AirportCheckInKiosk), "LoadIslandMaster")]
internal static class FinalAscentLoadIslandPatch
{
    // Marked runs pull both the seed and the chain line in under the host's control,
    // every other ascent keeps the original function untouched. The master RPCs are
    // fired directly; the order is seed -> run start.
    private static bool Prefix(AirportCheckInKiosk __instance, int ascent, byte[] serializedRunSettings)
    {
        // Only the host, at the marker ascent, takes this path; any other call runs the game's own
        // load.
        if (ascent != FinalAscent.AscentMarker || !PhotonNetwork.IsMasterClient)
        {
            return true;
        }

        // Without a confirmed setup window the start is dropped, and returning false also skips
        // the original load.
        if (!FinalAscentSetupWindow.Confirmed)
        {
            Plugin.Log.LogWarning("[FinalAscent] Guest start request for FINAL ASCENT discarded - only the host can start.");
            return false;
        }

        // A daily run ignores the pinned map and sends an empty chain line.
        var pin = FinalAscentSetupWindow.DailyRun ? null : FinalAscentMapCache.Pinned;
        var variants = pin != null ? FinalAscentChain.WithoutCentring(pin.Variants)
            : FinalAscentSetupWindow.DailyRun ? ""
                : FinalAscentSetup.ChainLine(FinalAscentSetup.ChosenSeed)
                ?? (FinalAscentSetup.RandomVariants ? FinalAscentSetup.SerializeSwaps() : FinalAscentSetup.Serialize());

        var parsed = FinalAscentChain.FromLine(variants);
        // Each of these checks stops the start when some player cannot handle the chosen chain, or
        // the room does not fit it.
        if (parsed is not null && !FinalAscentChain.AllKnow(parsed)) return false;
        if (parsed is not null && !FinalAscentChain.RoomFits(parsed, false, out _, out _))
            return false;
        if (parsed is not null && FinalAscentChain.HasHidden(variants)
            && !FinalAscentChain.AllKnowLevel(17, "chain.oldplayers"))
            return false;

        // Biome rises are drawn for fresh runs; a pinned run publishes whatever its pin carries.
        if (pin is null && !FinalAscentSetupWindow.DailyRun)
            variants = FinalAscentModBiomes.AskRises(variants, FinalAscentSetup.ChosenSeed);
        if (FinalAscentModBiomes.HasRise(variants)
            && !FinalAscentChain.AllKnowLevel(5, parsed != null ? "chain.oldplayers" : "swap.oldplayers"))
            return false;

        // The setup RPC must go before the load RPC, so that each client holds the seed and chain
        // line when its load begins.
        FinalAscent.Seed = FinalAscentSetup.ChosenSeed;
        Plugin.Log.LogInfo("[FinalAscent] Loading " + FinalAscent.SceneName + " for Final Ascent, Seed=" + FinalAscent.Seed
            + (parsed != null ? ", TFA Builder " + FinalAscentChain.Format(parsed) + "." : "."));
        __instance.photonView.RPC("RPC_FinalAscentSetup", RpcTarget.All, FinalAscent.Seed, variants);
        FinalAscentRoom.Publish(FinalAscent.Seed, variants);
        // A pending custom run loads at difficulty 0, so the load goes at the bare marker ascent.
        int difficulty = FinalAscentCustomRun.Pending ? 0 : FinalAscentDifficulty.Chosen;
        FinalAscentDifficulty.Publish(difficulty);
        FinalAscentCustomRun.Publish();
        FinalAscentDaily.Publish(FinalAscentSetupWindow.DailyRun);
        // The ascent sent is the marker plus the difficulty, and the load patch turns it back into
        // a grade.
        __instance.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All,
            FinalAscent.SceneName, FinalAscent.AscentMarker + difficulty, serializedRunSettings);
        return false;
    }
}

[HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
internal static class FinalAscentBeginLoadPatch
{
    private static void Prefix(string sceneName, ref int ascent)
    {
        // This runs on every client for every load, so state left from the last run is cleared
        // even on a normal run.
        FinalAscent.Active = FinalAscent.Marked(ascent);
        FinalAscentChain.Unlatch();
        // A fresh start must read the new run's pick, not the previous one.
        FinalAscentBuilder.ForgetChain();
        FinalAscentModBiomes.ForgetRises();
        FinalAscentRoom.ForgetLocal();
        FinalAscentRoom.Commanded(FinalAscent.Active);
        FinalAscentUnlockPopups.RunStarts();
        FinalAscentDailyRun.NewRun();
        FinalAscentTitleOnce.Forget();
        // A restored room keeps its continue marker; a fresh start clears it.
        if (PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom && FinalAscentContinue.RoomRestored)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                { { "FAq", null } });
        }
        if (!FinalAscent.Active)
        {
            FinalAscentRoom.ClearRoom("a normal run starts");
            FinalAscentDifficulty.Announce(ascent);
            return;
        }
        // The ascent passed on to the game is replaced by the grade, for example 1339 becomes 2.
        ascent = FinalAscent.GradeOf(ascent);
        FinalAscentDifficulty.Announce(ascent);
        Plugin.Log.LogInfo("[FinalAscent] Run marked as Final Ascent, difficulty "
            + FinalAscentDifficulty.TitleOf(ascent) + " (Ascent " + ascent + ").");
    }
}
