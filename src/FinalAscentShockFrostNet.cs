/*
 * Photon plumbing for the frost events. A Character Awake postfix adds one
 * FinalAscentShockFrostSync to the character's PhotonView, and the sync component's RPCs pass item
 * shatters, creature shatters, creature lists and galaxy seeds on to the frost classes on every
 * client. Both Send helpers report false, and send nothing, when the view lacks the component. A
 * separate AddStatus prefix routes every positive Cold the local character receives through the
 * frost bank while it is open.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

public sealed class FinalAscentShockFrostSync : MonoBehaviour
{
	[PunRPC]
	public void RPC_FinalAscentShatter( Vector3 at, int itemId, bool deed )
	{
		// Out-of-range ids are clamped before the narrowing cast, so -5 becomes 0 and 70000
		// becomes 65535.
		FinalAscentShockFrost.RaiseShatter( at, (ushort)Mathf.Clamp( itemId, 0, ushort.MaxValue ) );
		PhotonView view = GetComponent<PhotonView>();
		// Only the owning board counts the deed
		if ( deed && view != null && view.IsMine )
			FinalAscentWeatherApi.Deed( "shockfrost", 241, 1f );
	}

	internal static bool Send( PhotonView via, Vector3 at, ushort itemId, bool deed )
	{
		// The RPC methods live on this component, so a view without it cannot carry the call.
		if ( via == null || via.GetComponent<FinalAscentShockFrostSync>() == null )
			return false;
		// RpcTarget.All includes the sender, so the calling board also runs RPC_FinalAscentShatter
		// and can count the deed there.
		via.RPC( nameof( RPC_FinalAscentShatter ), RpcTarget.All,
			(object)at, (int)itemId, deed );
		return true;
	}

	[PunRPC]
	public void RPC_FinalAscentCreatureShatter( int viewId, Vector3 at, byte kind )
	{
		PhotonView view = GetComponent<PhotonView>();
		// The last argument tells the receiver whether this board owns the view the RPC arrived
		// on.
		FinalAscentShockFrostCreatures.Shattered( viewId, at, kind,
			view != null && view.IsMine );
	}

	[PunRPC]
	public void RPC_FinalAscentCreaturesGone( int[] ids, float[] spots, byte[] kinds )
	{
		FinalAscentShockFrostCreatures.Adopt( ids, spots, kinds );
	}

	[PunRPC]
	public void RPC_FinalAscentGalaxy( int seed, PhotonMessageInfo info )
	{
		// A message without a sender player is shown under "?".
		FinalAscentShockFrostGalaxy.Show( seed, info.Sender != null ? info.Sender.NickName : "?" );
	}

	internal static bool SendCreature( PhotonView via, int viewId, Vector3 at, byte kind )
	{
		if ( via == null || via.GetComponent<FinalAscentShockFrostSync>() == null )
			return false;
		via.RPC( nameof( RPC_FinalAscentCreatureShatter ), RpcTarget.All,
			(object)viewId, at, kind );
		return true;
	}
}

[HarmonyPatch( typeof( Character ), "Awake" )]
internal static class FinalAscentShockFrostAttach
{
	private static void Postfix( Character __instance )
	{
		PhotonView view = __instance.GetComponentInParent<PhotonView>();
		// The check keeps a second Awake, or a second character under the same view, from adding a
		// duplicate component.
		if ( view == null || view.GetComponent<FinalAscentShockFrostSync>() != null )
			return;
		view.gameObject.AddComponent<FinalAscentShockFrostSync>();
		// Without the refresh, Photon's cached RPC component list would not include the newly
		// added component.
		view.RefreshRpcMonoBehaviourCache();
	}
}

// While the bank is open, every cold the own body takes passes through it.
[HarmonyPatch( typeof( CharacterAfflictions ), nameof( CharacterAfflictions.AddStatus ) )]
[HarmonyPriority( Priority.First )]
internal static class FinalAscentShockFrostBank
{
	private static void Prefix(
		CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
		ref float amount, bool __runOriginal )
	{
		// Only positive Cold on the local character is banked, and only when an earlier prefix has
		// not already cancelled the original call.
		if ( !FinalAscentShockFrost.BankOpen || !__runOriginal
			|| statusType != CharacterAfflictions.STATUSTYPE.Cold || amount <= 0f
			|| __instance.character == null || !__instance.character.IsLocal )
			return;
		amount = FinalAscentShockFrost.BankThrough( amount );
	}
}
