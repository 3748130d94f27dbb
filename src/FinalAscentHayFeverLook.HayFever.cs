using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// While the hand is raised, the right arm's IK takes the raise's weight and
// the left arm's IK is switched off.
[HarmonyPatch(typeof(CharacterAnimations), "HandleIK")]
internal static class FinalAscentHayFeverHandWeight
{
    private static readonly AccessTools.FieldRef<CharacterAnimations, Character> Owner = AccessTools.FieldRefAccess<CharacterAnimations, Character>("character");

    private static void Postfix(CharacterAnimations __instance)
    {
        Character holder = Owner(__instance);
        float hand = FinalAscentHayFeverLook.HandOf(holder);
        // Below 0.001 the raise counts as absent, so the vanilla IK weights stay untouched. A
        // missing rig or right IK also leaves them alone.
        if (hand <= 0.001f || !FinalAscentHayFeverLook.Free(holder) || holder.refs.ikRig == null || holder.refs.ikRight == null)
        {
            return;
        }

        // The whole rig follows the raise's weight, while the right arm is fully on and the left
        // arm off.
        holder.refs.ikRig.weight = hand;
        holder.refs.ikRight.weight = 1f;
        if (holder.refs.ikLeft != null)
        {
            holder.refs.ikLeft.weight = 0f;
        }
    }
}

// The right hand's IK target is held just below and in front of the head,
// scaled with the body's size and turned with the look.
[HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK")]
internal static class FinalAscentHayFeverHandTarget
{
    private static readonly AccessTools.FieldRef<CharacterAnimations, Character> Owner = AccessTools.FieldRefAccess<CharacterAnimations, Character>("character");

    private static void Postfix(CharacterAnimations __instance)
    {
        Character holder = Owner(__instance);
        if (FinalAscentHayFeverLook.HandOf(holder) <= 0.001f || !FinalAscentHayFeverLook.Free(holder))
        {
            return;
        }

        Transform hand = holder.refs.IKHandTargetRight;
        Transform head = holder.refs.animationHeadTransform;
        Transform look_transform = holder.refs.animationLookTransform;
        if (hand == null || head == null || look_transform == null)
        {
            return;
        }

        // The size factor is clamped to 0.2 to 4. With a factor of 2 the hand sits 0.44 in front
        // of the head and 0.12 below it.
        float size = Mathf.Clamp(FinalAscentSizeBody.FactorOf(holder), 0.2f, 4f);
        hand.position = head.position + look_transform.TransformDirection(new Vector3(0.04f, -0.06f, 0.22f) * size);
        // The roll follows lookValues.y, so the hand turns as the look moves.
        hand.localEulerAngles = new Vector3(-30f, -90f, -70f + holder.data.lookValues.y);
    }
}
