using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Slot changes for the ball.  Outside the whole mode it equips nothing, and only drops the temporary
/// full slot in front of it.  In the whole mode only the backpack slot is refused, and only while it holds a backpack.
/// </summary>
[HarmonyPatch(typeof(CharacterItems), "EquipSlot")]
static class FinalAscentBallEquip
{
	/// <summary>
	/// A Harmony prefix that returns false skips the game's EquipSlot, so the slot change never
	/// happens.
	/// </summary>
	static bool Prefix(CharacterItems __instance, Optionable<byte> slotID)
	{
		// An empty slot ID means unequipping, which is always let through, as is any character
		// that isn't the ball.
		if (!slotID.IsSome || !FinalAscentBallRules.Ball(__instance))
		{
			return true;
		}
		Character character = __instance.GetComponentInParent<Character>();
		Player player = character != null ? character.player : null;
		if (!FinalAscentBallMode.Whole)
		{
			// Slot 250 is the temporary full slot; only the local owner sends the drop, so it goes
			// out once to all clients, at the ball's own drop spot.
			if (slotID.Value == 250 && character != null && character.IsLocal && player != null
				&& player.tempFullSlot != null && !player.tempFullSlot.IsEmpty())
			{
				character.refs.view.RPC("DropItemFromSlotRPC", RpcTarget.All, (byte)250, FinalAscentBallBody.Of(character).DropSpot());
			}
			return false;
		}
		// Slot 3 is the backpack slot: refused only while a backpack is in it, so an empty
		// backpack slot still equips.
		return slotID.Value != 3 || player == null || player.backpackSlot == null || ((ItemSlot)player.backpackSlot).IsEmpty();
	}
}

/// <summary>The ball clasps an item itself instead of attaching it to a hand.</summary>
[HarmonyPatch(typeof(CharacterItems), "AttachItem")]
static class FinalAscentBallGrip
{
	static bool Prefix(CharacterItems __instance, Item item)
	{
		// Holder is null when the items don't belong to a ball that holds things, and then the
		// hand attach runs as usual.
		FinalAscentBallBody body = FinalAscentBallBody.Holder(__instance);
		if (body == null || item == null)
		{
			return true;
		}
		body.Clasp(item);
		return false;
	}
}

/// <summary>A held item sits where the ball holds it.</summary>
[HarmonyPatch(typeof(CharacterItems), "GetItemHoldPos")]
static class FinalAscentBallHoldSpot
{
	static void Postfix(CharacterItems __instance, Item item, ref Vector3 __result)
	{
		FinalAscentBallBody body = FinalAscentBallBody.Holder(__instance);
		if (body != null && item != null)
		{
			// The game's hold position is computed first and then overwritten, so the held item
			// follows the ball rather than the hand.
			__result = body.HoldSpot(item);
		}
	}
}

/// <summary>The item-holding forces are skipped while the ball holds the item.</summary>
[HarmonyPatch]
static class FinalAscentBallHoldFree
{
	private const string Tag = "[FinalAscent]";
	private static List<MethodBase> _found;

	private static List<MethodBase> Found()
	{
		// The lookup runs once and is shared by Prepare and TargetMethods, so both see the same
		// list.
		if (_found != null)
		{
			return _found;
		}
		_found = new List<MethodBase>();
		foreach (string name in new[] { "HoldItem", "AddGravity", "AddMovementForce", "AddDrag", "AddParasolDrag" })
		{
			MethodInfo method = AccessTools.Method(typeof(CharacterItems), name);
			if (method != null)
			{
				_found.Add(method);
			}
			else
			{
				Plugin.Log.LogWarning($"{Tag} Cactus mode: CharacterItems.{name} missing - tugs at the item in front of the ball.");
			}
		}
		return _found;
	}

	static bool Prepare()
	{
		// With none of the methods found the whole patch is skipped, since Harmony will not patch
		// an empty target list.
		return Found().Count > 0;
	}

	static IEnumerable<MethodBase> TargetMethods()
	{
		return Found();
	}

	static bool Prefix(CharacterItems __instance)
	{
		// One prefix serves all five methods; each runs only when no ball holds the item.
		return FinalAscentBallBody.Holder(__instance) == null;
	}
}

[HarmonyPatch(typeof(CharacterClimbing), "CanClimb")]
static class FinalAscentBallClimb
{
	static bool Prefix(CharacterClimbing __instance, ref bool __result)
	{
		if (!FinalAscentBallRules.Ball(__instance))
		{
			return true;
		}
		__result = false;
		return false;
	}
}

/// <summary>No jumping, except to struggle free.</summary>
[HarmonyPatch(typeof(Character), "CheckJump")]
static class FinalAscentBallJump
{
	static bool Prefix(Character __instance, ref bool __result)
	{
		// While struggling, the game's own jump check runs, so a grabbed ball can still break
		// free.
		if (!FinalAscentBallRules.Ball(__instance) || __instance.refs.afflictions.isStruggling)
		{
			return true;
		}
		__result = false;
		return false;
	}
}

[HarmonyPatch(typeof(Character), "CheckSprint")]
static class FinalAscentBallSprint
{
	static bool Prefix(Character __instance, ref bool __result)
	{
		if (!FinalAscentBallRules.Ball(__instance))
		{
			return true;
		}
		__result = false;
		return false;
	}
}

[HarmonyPatch(typeof(CharacterMovement), "CheckForPalJump")]
static class FinalAscentBallPalJump
{
	static bool Prefix(CharacterMovement __instance)
	{
		return !FinalAscentBallRules.Ball(__instance);
	}
}

[HarmonyPatch(typeof(CharacterAnimations), "PlayEmote")]
static class FinalAscentBallEmote
{
	static bool Prefix(CharacterAnimations __instance)
	{
		return !FinalAscentBallRules.Ball(__instance);
	}
}

[HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
static class FinalAscentBallFallWalk
{
	static bool Prefix(CharacterMovement __instance)
	{
		return !FinalAscentBallRules.Ball(__instance);
	}
}

[HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
static class FinalAscentBallFallClimb
{
	static bool Prefix(CharacterClimbing __instance)
	{
		return !FinalAscentBallRules.Ball(__instance);
	}
}

/// <summary>Fall damage is halved while the ball's soft window lasts.</summary>
[HarmonyPatch(typeof(Ascents), "fallDamageMultiplier", MethodType.Getter)]
static class FinalAscentBallFallSoft
{
	static void Postfix(ref float __result)
	{
		// The multiplier is read globally, so every fall inside the window is halved, not only the
		// ball's.
		if (Time.time < FinalAscentBallBody.SoftUntil)
		{
			__result *= 0.5f;
		}
	}
}

/// <summary>The ball takes none of the statuses it is immune to, and only half of the heat.</summary>
[HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
static class FinalAscentBallStatus
{
	static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount, ref bool __result)
	{
		// Only the owner's view filters its statuses; zero or negative amounts, which lower a
		// status, always pass.
		if (amount <= 0f || !__instance.photonView.IsMine || !FinalAscentBallRules.Ball(__instance))
		{
			return true;
		}
		if (FinalAscentBallRules.Immune(statusType))
		{
			__result = false;
			return false;
		}
		if (statusType == CharacterAfflictions.STATUSTYPE.Hot)
		{
			// Heat is halved in place through the ref, and the game then adds the smaller amount.
			amount *= 0.5f;
		}
		return true;
	}
}

/// <summary>Weight and thorns are always set to nothing on the ball.</summary>
[HarmonyPatch(typeof(CharacterAfflictions), "SetStatus")]
static class FinalAscentBallWeight
{
	static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
	{
		if (statusType == CharacterAfflictions.STATUSTYPE.Weight || statusType == CharacterAfflictions.STATUSTYPE.Thorns)
		{
			if (FinalAscentBallRules.Ball(__instance))
			{
				// Forcing the amount to zero also clears any weight or thorns set before.
				amount = 0f;
			}
		}
	}
}

/// <summary>Only arrow thorns stick in the ball.</summary>
[HarmonyPatch(typeof(CharacterAfflictions), "AddThorn", new[] { typeof(int), typeof(ushort), typeof(bool) })]
static class FinalAscentBallThorn
{
	private const int ArrowType = 1;

	static bool Prefix(CharacterAfflictions __instance, int type)
	{
		return type == ArrowType || !FinalAscentBallRules.Ball(__instance);
	}
}

[HarmonyPatch(typeof(Character), "TryStickBodypart")]
static class FinalAscentBallNoCactusStick
{
	static bool Prefix(Character __instance, ref bool __result)
	{
		if (!FinalAscentBallRules.Ball(__instance))
		{
			return true;
		}
		__result = false;
		return false;
	}
}

/// <summary>A warp of the local ball lands on a clear spot.</summary>
[HarmonyPatch(typeof(Character), "WarpPlayer")]
static class FinalAscentBallWarpTarget
{
	static void Prefix(Character __instance, ref Vector3 position)
	{
		FinalAscentBallBody body = FinalAscentBallBody.Local;
		if (body != null && body.Who == __instance)
		{
			position = body.Clear(position);
		}
	}
}

/// <summary>Forces on the local character push the ball too.</summary>
[HarmonyPatch(typeof(Character), "AddForce", new[] { typeof(Vector3), typeof(float), typeof(float) })]
static class FinalAscentBallPush
{
	static void Postfix(Character __instance, Vector3 move, float minRandomMultiplier, float maxRandomMultiplier)
	{
		FinalAscentBallBody body = FinalAscentBallBody.Local;
		if (body != null && body.Who == __instance)
		{
			// With equal bounds no random draw is made; otherwise the same kind of random factor
			// scales the push.
			body.Push(minRandomMultiplier != maxRandomMultiplier
				? move * UnityEngine.Random.Range(minRandomMultiplier, maxRandomMultiplier)
				: move);
		}
	}
}

/// <summary>
/// A force at a point shoves the local ball by what it would have given each body part,
/// falling off with distance over the radius, divided by the ball's heft.
/// </summary>
[HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition")]
static class FinalAscentBallPushAt
{
	static void Postfix(Character __instance, Vector3 force, Vector3 point, float radius)
	{
		FinalAscentBallBody body = FinalAscentBallBody.Local;
		if (body == null || body.Who != __instance)
		{
			return;
		}
		Vector3 total = Vector3.zero;
		List<Bodypart> parts = __instance.refs.ragdoll.partList;
		for (int i = 0; i < parts.Count; i++)
		{
			Rigidbody rig = parts[i] != null ? parts[i].Rig : null;
			if (rig != null)
			{
				// InverseLerp gives 1 within a tenth of the radius and 0 at the radius; with
				// radius 10, a part 5.5 away gets half the force.
				total += force * Mathf.InverseLerp(radius, radius * 0.1f, Vector3.Distance(rig.worldCenterOfMass, point));
			}
		}
		// Summing over every part and dividing by the heft turns per-part forces into one shove of
		// the whole ball.
		body.Shove(total / body.Heft, FinalAscentBallRules.Gust);
	}
}

/// <summary>A force on one of a rolling ball's limbs goes to its torso instead.</summary>
[HarmonyPatch(typeof(Character), "AddForceToBodyPart")]
static class FinalAscentBallLimbForce
{
	static void Prefix(Character __instance, ref Rigidbody rig)
	{
		// A cheap static check first, so ordinary play skips the lookup of a rolled body.
		if (!FinalAscentBallBody.AnyRolling)
		{
			return;
		}
		FinalAscentBallBody body = FinalAscentBallBody.Rolled(__instance);
		if (body != null && body.Owns(rig))
		{
			Rigidbody torso = body.Torso;
			if (torso != null)
			{
				// The torso takes the force, so hits on limbs still move the ball as one body.
				rig = torso;
			}
		}
	}
}
