/*
 * Relays hay-fever sneeze visuals between peers over Photon. A Harmony postfix on Character.Awake
 * adds the receiver component to the character's PhotonView object. Each RPC checks the sender
 * before handing the call to FinalAscentHayFeverLook. A second postfix refuses grabs while
 * FinalAscentHayFever.Covering is true for the grabber.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>On every character — each peer reels and looks at their own.
/// Character owns the view, so it carries the RPCs.</summary>
public sealed class FinalAscentHayFeverSync : MonoBehaviour
{
    private Character _who;
    /// <summary>
    /// Looked up from this object or its children and cached; while still null it is looked up
    /// again on each access, which is why every RPC checks it.
    /// </summary>
    private Character Who => _who != null ? _who : (_who = GetComponent<Character>() ?? GetComponentInChildren<Character>());

    private bool FromOwner(PhotonMessageInfo info)
    {
        PhotonView view = GetComponent<PhotonView>();
        // A null sender is accepted; otherwise only the view's owner passes, so other peers cannot
        // drive this character's look.
        return view != null && (info.Sender == null || info.Sender == view.Owner);
    }

    [PunRPC]
    public void RPC_FinalAscentSneezeTingle(float seconds, PhotonMessageInfo info)
    {
        // A requested 10 seconds becomes 5, and 0 becomes 0.2.
        if (FromOwner(info) && Who != null) FinalAscentHayFeverLook.Tingle(Who, Mathf.Clamp(seconds, 0.2f, 5f));
    }

    [PunRPC]
    public void RPC_FinalAscentSneezeStrong(PhotonMessageInfo info)
    {
        if (FromOwner(info) && Who != null) FinalAscentHayFeverLook.Strong(Who);
    }

    [PunRPC]
    public void RPC_FinalAscentSneezeCancel(PhotonMessageInfo info)
    {
        if (FromOwner(info) && Who != null) FinalAscentHayFeverLook.Cancel(Who);
    }

    [PunRPC]
    public void RPC_FinalAscentSneezeCover(bool on, PhotonMessageInfo info)
    {
        if (FromOwner(info) && Who != null) FinalAscentHayFeverLook.Cover(Who, on);
    }

    [PunRPC]
    public void RPC_FinalAscentSneezeBloom(Vector3 at, PhotonMessageInfo info)
    {
        // Bloom needs no character, but the sender must also be master client, so it runs only
        // when the master owns this view.
        if (FromOwner(info) && (info.Sender == null || info.Sender.IsMasterClient)) FinalAscentHayFeverLook.Bloom(at);
    }

    [PunRPC]
    public void RPC_FinalAscentSneeze(Vector3 look, byte kind, PhotonMessageInfo info)
    {
        if (FromOwner(info) && Who != null) FinalAscentHayFeverLook.Sneeze(Who, look, kind);
    }
}

/// <summary>Everyone must carry the receiver.</summary>
[HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentHayFeverAttach
{
    private static void Postfix(Character __instance)
    {
        var view = __instance.GetComponentInParent<PhotonView>();
        if (view == null || view.GetComponent<FinalAscentHayFeverSync>() != null) return;
        view.gameObject.AddComponent<FinalAscentHayFeverSync>();
        // Photon caches RPC targets per view, so without this refresh the new component's methods
        // would not be found.
        view.RefreshRpcMonoBehaviourCache();
    }
}

[HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.CanGrab))]
internal static class FinalAscentHayFeverNoReach
{
    /// <summary>
    /// Reads CharacterGrabbing's private field named "character".
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterGrabbing, Character> Owner =
        AccessTools.FieldRefAccess<CharacterGrabbing, Character>("character");

    private static void Postfix(CharacterGrabbing __instance, ref bool __result)
    {
        // Can only turn an allowed grab into a refusal, never the reverse.
        if (__result && FinalAscentHayFever.Covering(Owner(__instance))) __result = false;
    }
}
