/*
 * Three small components tie a character to its FinalAscentBallBody. A contact relay passes each
 * collision to Touch, and new collisions also go to Hit when Owner.Who is local. A Harmony postfix
 * on Awake adds the body, and a late FixedUpdate calls Carry every physics step.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

internal sealed class FinalAscentBallContact : MonoBehaviour
{
    internal FinalAscentBallBody Owner;

    private void OnCollisionEnter(Collision hit)
    {
        if (Owner == null) { return; }
        Owner.Touch(hit);
        if (Owner.Who != null && Owner.Who.IsLocal) { Owner.Hit(hit); }
    }

    private void OnCollisionStay(Collision hit) => Owner?.Touch(hit);
}

/// <summary>Every character gets its ball body as soon as it wakes.</summary>
[HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentBallAttach
{
    private static void Postfix(Character __instance)
    {
        // The check keeps a second Awake from adding a duplicate body.
        if (__instance != null && __instance.GetComponent<FinalAscentBallBody>() == null)
        {
            __instance.gameObject.AddComponent<FinalAscentBallBody>();
        }
    }
}

/// <summary>
/// An order of 1100 runs this FixedUpdate after scripts with lower order in the same step.
/// </summary>
[DefaultExecutionOrder(1100)]
internal sealed class FinalAscentBallCarry : MonoBehaviour
{
    internal FinalAscentBallBody Owner;
    private void FixedUpdate() { if (Owner != null) { Owner.Carry(Time.fixedDeltaTime); } }
}
