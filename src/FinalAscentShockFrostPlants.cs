using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// vines grabbed inside the frozen hold: each is noted once per hold and
// handed on to the size snap
internal static class FinalAscentShockFrostPlants
{
    const string Tag = "[FinalAscent] Flash Freeze:";
    static readonly System.Collections.Generic.HashSet<JungleVine> Vines = new();
    static bool _listening;

    internal static void Listen()
    {
        // The handler is a lambda that is never removed, so it must be added only once.
        if (_listening) return;
        _listening = true;
        // once the freeze is off, every vine may be noted again
        FinalAscentShockFrost.PhaseChanged += (from, to) => { if (to == FrostPhase.Off) Vines.Clear(); };
    }

    internal static void Grabbed(JungleVine vine, Character who, int viewId)
    {
        if (vine == null || who == null || IsChain(vine)) return; // a chain is not a vine
        // Only grabs where the grabber's centre lies in a frozen zone count.
        if (!FinalAscentShockFrost.HoldsAt(who.Center)) return;
        // A repeat grab within the hold neither logs nor calls Hear again.
        if (!Vines.Add(vine)) return;
        Plugin.Log.LogInfo($"{Tag} vine '{vine.name}' creaks in the grip.");
        FinalAscentSizeSnap.Hear(viewId, who);
    }

    static bool IsChain(JungleVine vine)
    {
        // Matches "chain" anywhere in the name or the display name, ignoring case.
        return vine.name.IndexOf("chain", System.StringComparison.OrdinalIgnoreCase) >= 0
            || (vine.displayName != null && vine.displayName.IndexOf("chain", System.StringComparison.OrdinalIgnoreCase) >= 0);
    }
}

// after the grab RPC, on every client, so the grabbing climber may be anyone.
// Latched per vine per hold - nothing is logged on a repeat grab.
[HarmonyPatch(typeof(CharacterVineClimbing), nameof(CharacterVineClimbing.GrabVineRpc))]
internal static class FinalAscentShockFrostVineGrab
{
    /// <summary>
    /// ___character is the patched instance's private character field, injected by Harmony.
    /// </summary>
    static void Postfix(Photon.Pun.PhotonView ropeView, Character ___character)
    {
        if (!FinalAscentShockFrost.Holds || ropeView == null) return;
        // A view without a JungleVine yields null, and Grabbed returns on it.
        FinalAscentShockFrostPlants.Grabbed(ropeView.GetComponent<JungleVine>(), ___character, ropeView.ViewID);
    }
}
