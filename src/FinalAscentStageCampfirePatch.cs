/*
 * Harmony prefix and postfix on Campfire.Light_Rpc. Pick, called from the prefix, decides whether
 * the stock call may change the segment: rest and island grills, and chain-build fires that are
 * neither stage fires nor group exits, get updateSegment cleared, a terminal fire ends the chain,
 * a group exit keeps the stock change, and a stage fire clears updateSegment and hands its stage
 * on. State carries that stage and whether the prefix turned updateSegment from true to false into
 * the postfix, which runs after the stock method, clears skipMoraleBoost when the field exists and
 * advances the stage.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Takes over the segment change when a stage campfire is lit. The stock segment update
/// is switched off, and the stage advance runs after the stock call.
/// </summary>
[HarmonyPatch(typeof(Campfire), "Light_Rpc")]
[HarmonyAfter("campfireauthor.Healing_Campfires")]
internal static class FinalAscentStageCampfirePatch
{
    internal struct State
    {
        internal FinalAscentStage Stage;
        internal bool Flipped;
    }

    /// <summary>
    /// The campfire's skipMoraleBoost flag, if this build has it. It is cleared again
    /// after a light whose segment change this patch took over.
    /// </summary>
    private static readonly AccessTools.FieldRef<Campfire, bool> SkipMorale = MoraleField();

    private static AccessTools.FieldRef<Campfire, bool> MoraleField()
    {
        try
        {
            // A build without the field, or any failure creating the accessor, yields null, and
            // the postfix then skips the morale step.
            return AccessTools.Field(typeof(Campfire), "skipMoraleBoost") != null
                ? AccessTools.FieldRefAccess<Campfire, bool>("skipMoraleBoost")
                : null;
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static void Prefix(Campfire __instance, ref bool updateSegment, out State __state)
    {
        // Resetting __state first gives a null Stage and a false Flipped on every early return in
        // Pick.
        __state = default;
        bool wasUpdating = updateSegment;

        Pick(__instance, ref updateSegment, ref __state.Stage);

        __state.Flipped = wasUpdating && !updateSegment;
    }

    private static void Pick(Campfire __instance, ref bool updateSegment, ref FinalAscentStage picked)
    {
        picked = null;
        if (!FinalAscent.Active)
        {
            return;
        }

        // Rest and island grills never change the segment, even off the chain.
        bool island = FinalAscentRestGrill.IsIsland(__instance);
        if (island || FinalAscentGrow.IsRestPart(__instance.transform))
        {
            updateSegment = false;
            Plugin.Log.LogInfo($"[FinalAscent] {(island ? "Island" : "Rest")} grill '{__instance.name}' lit.");
            return;
        }

        FinalAscentCamps.NoteLit(__instance);
        bool stageFire = FinalAscentSegments.TryGetStage(__instance, out FinalAscentStage st);
        Plugin.Log.LogInfo($"[FinalAscent] Campfire '{__instance.name}' lit: " +
            $"updateSegment={updateSegment}, stageFire={stageFire}, " +
            $"advanceToSegment={__instance.advanceToSegment}");

        // On a chain build a terminal fire ends the chain even when the call brings no segment
        // update.
        if (!updateSegment && FinalAscentBuilder.ChainBuild
            && FinalAscentSegments.IsTerminal(__instance))
        {
            FinalAscentSegments.EndOfChain();
            return;
        }

        if (updateSegment && !stageFire && FinalAscentBuilder.ChainBuild)
        {
            // A group exit keeps updateSegment set, so the stock segment change runs for it.
            if (FinalAscentSegments.IsGroupExit(__instance))
            {
                return;
            }

            updateSegment = false;
            if (FinalAscentSegments.IsTerminal(__instance))
            {
                FinalAscentSegments.EndOfChain();
                return;
            }

            Plugin.Log.LogWarning(
                $"[FinalAscent] Campfire '{__instance.name}' belongs to no stage of the chain - no segment change.");
            return;
        }

        if (!updateSegment || !stageFire)
        {
            return;
        }

        // A stage fire suppresses the stock change; the stage is advanced in the Postfix instead.
        updateSegment = false;
        picked = st;
    }

    private static void Postfix(Campfire __instance, State __state)
    {
        // Runs only when this patch flipped updateSegment; a failed write to the field is
        // swallowed.
        if (__state.Flipped && SkipMorale != null)
        {
            try
            {
                SkipMorale(__instance) = false;
            }
            catch (System.Exception)
            {
            }
        }

        if (__state.Stage != null)
        {
            FinalAscentSegments.AdvanceStage(__state.Stage, __instance);
        }
    }
}
