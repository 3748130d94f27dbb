using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Marks the run as ended when the game ends (RPCEndGame): from then on the whole-run ball mode makes no
/// ball until the next scene.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Character), "RPCEndGame")]
internal static class FinalAscentBallRunEnd
{
    private static void Postfix()
    {
        // Set on every client that runs RPCEndGame on a character; it holds until the next scene
        // change resets it.
        FinalAscentBallMode.Ended = true;
    }
}
