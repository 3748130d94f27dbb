using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// ---------- Multiplayer sync ----------
//
// Warn, strike and sure are one-shot events with a hit point, each sent as a fire-and-forget RPC.

/// <summary>A thunder's RPCs, on the character's <c>PhotonView</c> object.</summary>
public class FinalAscentThunderSync : MonoBehaviour
{
	/// <summary>
	/// Fire-and-forget: a receiver whose FinalAscentThunderSync is missing or whose view isn't
	/// ready just never sees this warning, and nothing resends it.
	/// </summary>
	[PunRPC]
	public void RPC_FinalAscentThunderWarn(int view, bool mega) => FinalAscentThunder.Warned(view, mega);

	/// <summary>
	/// The seed travels with the point so every client rolls the same jagged trunk, forks and
	/// sparks from its own System.Random.
	/// </summary>
	[PunRPC]
	public void RPC_FinalAscentThunderStrike(Vector3 point, int seed, bool mega) =>
		FinalAscentThunder.Struck(point, seed, mega, false);

	/// <summary>
	/// A sure strike is drawn as a plain bolt; mega is always false here and only the last flag
	/// differs from a normal strike.
	/// </summary>
	[PunRPC]
	public void RPC_FinalAscentThunderSure(Vector3 point, int seed) => FinalAscentThunder.Struck(point, seed, false, true);
}

/// <summary>The RPC host rides on the character's PhotonView object; patching Awake is what gets it built.</summary>
[HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentThunderAttach
{
	/// <summary>
	/// Runs after every Character's Awake, so the host exists before any RPC for that view can
	/// arrive.
	/// </summary>
	private static void Postfix(Character __instance)
	{
		var owner = __instance.GetComponentInParent<PhotonView>();
		// Characters without a PhotonView above them get nothing, and a second Awake on the same
		// object must not add a duplicate component.
		if (owner == null || owner.GetComponent<FinalAscentThunderSync>() != null) return;
		owner.gameObject.AddComponent<FinalAscentThunderSync>();
		// PUN caches the RPC-bearing MonoBehaviours per view; without a refresh the newly added
		// component's RPCs would not be found.
		owner.RefreshRpcMonoBehaviourCache();
	}
}

/// <summary>While the thunder holds the local player, every sampled input is wiped.</summary>
[HarmonyPatch(typeof(CharacterInput), "Sample")]
internal static class FinalAscentThunderFreeze
{
	/// <summary>
	/// Postfix, so it wipes what Sample just read for this frame rather than racing it.
	/// </summary>
	private static void Postfix(CharacterInput __instance)
	{
		if (!FinalAscentThunder.Frozen) return;
		var local = Character.localCharacter;
		// Only the local player's own input is cleared; other characters' CharacterInput is left
		// alone.
		if (local == null || local.input != __instance) return;
		// The reflected call is skipped when the method can't be found, leaving only the field
		// resets below; those are cleared by hand as well.
		Reset?.Invoke(__instance, null);
		__instance.scrollInput = 0f;
		__instance.pingWasPressed = false;
		__instance.selectSlotForwardWasPressed = false;
		__instance.selectSlotBackwardWasPressed = false;
		__instance.unselectSlotWasPressed = false;
		__instance.selectBackpackWasPressed = false;
		__instance.scrollBackwardWasPressed = false;
		__instance.scrollForwardWasPressed = false;
		__instance.scrollBackwardIsPressed = false;
		__instance.scrollForwardIsPressed = false;
	}

	private static readonly MethodInfo Reset = AccessTools.Method(typeof(CharacterInput), "ResetInput");
}

/// <summary>While the thunder has the local player fainted, the passed-out timer stays at zero.</summary>
[HarmonyPatch(typeof(Character), "HandlePassedOut")]
internal static class FinalAscentThunderFaint
{
	/// <summary>
	/// Returning false skips the game's HandlePassedOut entirely, so its own timer logic never runs
	/// while this holds.
	/// </summary>
	private static bool Prefix(Character __instance)
	{
		if (!FinalAscentThunder.Fainting || !__instance.IsLocal) return true;
		// Held at zero each call so the faint never counts toward death however long it lasts.
		__instance.data.deathTimer = 0f;
		return false;
	}
}
