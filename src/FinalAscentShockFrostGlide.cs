/*
 * Harmony patches that hook the frost slide into the game's physics. Each
 * CharacterMovement.FixedUpdate first runs FinalAscentShockFrostSlide.Step. While Glide has marked
 * that movement as Scaled, GetMovementForce results are multiplied by ForceScale, and the mark is
 * cleared after the FixedUpdate. During a live wall slip, the local character's Climbing calls
 * first hand the climbing component to Hold.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch( typeof( CharacterMovement ), "FixedUpdate" )]
internal static class FinalAscentShockFrostGlide
{
	[HarmonyPriority( Priority.Low )]
	private static void Prefix( CharacterMovement __instance, Character ___character )
	{
		// Step is bracketed by the probe: the value read before it goes back to the probe, with
		// slot 10, once Step returns.
		long started = FinalAscentShockFrostProbe.Now;
		FinalAscentShockFrostSlide.Step( __instance, ___character );
		FinalAscentShockFrostProbe.Add( 10, started );
	}

	private static void Postfix( CharacterMovement __instance )
	{
		// Scaled is set inside Step by Glide, so clearing it here keeps the force scale from
		// carrying over to another character's movement.
		if ( ReferenceEquals( FinalAscentShockFrostSlide.Scaled, __instance ) )
			FinalAscentShockFrostSlide.Scaled = null;
	}
}

[HarmonyPatch( typeof( CharacterClimbing ), "Climbing" )]
internal static class FinalAscentShockFrostWallSlip
{
	private static void Prefix( CharacterClimbing __instance, Character ___character )
	{
		if ( !FinalAscentShockFrostSlide.SlipLive || ___character == null || !___character.IsLocal )
			return;
		FinalAscentShockFrostSlide.Hold( __instance, ___character );
	}
}

[HarmonyPatch( typeof( CharacterMovement ), "GetMovementForce" )]
internal static class FinalAscentShockFrostGlideForce
{
	private static void Postfix( CharacterMovement __instance, ref float __result )
	{
		if ( ReferenceEquals( FinalAscentShockFrostSlide.Scaled, __instance ) )
			__result *= FinalAscentShockFrostSlide.ForceScale;
	}
}
