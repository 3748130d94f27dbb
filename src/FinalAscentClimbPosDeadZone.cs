/*
 * Runs first on received character sync data. With relative sync on, it only restores absolute
 * positions. Otherwise, while both the data and the local character are climbing, each axis of the
 * received climb position is replaced by the local value wherever that value could yield the same
 * half-precision number.
 */
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.OnDataReceived))]
[HarmonyPriority(Priority.First)]
internal static class FinalAscentClimbPosDeadZone
{
	private static void Prefix(ref CharacterSyncData data, Character ___m_character)
	{
		if (FinalAscentRelativeSync.On)
		{
			FinalAscentRelativeSync.Absolute(ref data);
			return;
		}
		if (!FinalAscent.Active || !data.isClimbing || ___m_character == null || ___m_character.data == null || !___m_character.data.isClimbing)
		{
			return;
		}
		Vector3 climbPos = ___m_character.data.climbPos;
		float3 heardPos = data.climbPos;
		data.climbPos = new float3(Keep(climbPos.x, heardPos.x), Keep(climbPos.y, heardPos.y), Keep(climbPos.z, heardPos.z));
	}

	private static float Keep(float mine, float heard)
	{
		// Example: with heard 1.0 and mine 1.002, clamping to 0.49 of the gap to the next half
		// gives about 1.00048, which still rounds to 1.0, so that value is returned. Zero, and
		// values from the largest finite half upward, return heard.
		half heardHalf = (half)heard;
		if (((half)mine).value == heardHalf.value)
		{
			return mine;
		}
		int bits = heardHalf.value & 0x7FFF;
		if (bits == 0 || bits >= 31743)
		{
			return heard;
		}
		ushort sign = (ushort)(heardHalf.value & 0x8000);
		float up = new half
		{
			value = (ushort)(sign | (bits + 1))
		};
		float down = new half
		{
			value = (ushort)(sign | (bits - 1))
		};
		float low = heard + 0.49f * (math.min(down, up) - heard);
		float high = heard + 0.49f * (math.max(down, up) - heard);
		float kept = math.clamp(mine, low, high);
		if (((half)kept).value != heardHalf.value)
		{
			return heard;
		}
		return kept;
	}
}
