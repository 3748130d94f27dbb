using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // The scoutmaster hunts a climber who is more than `attackHeightDelta` ahead of the
    // others. On a chain build that lead is scaled by how much the current block was
    // grown, so a taller block does not turn ordinary climbing into a hunt.
    [HarmonyPatch]
    internal static class FinalAscentScoutmasterReach
    {
        private const string Tag = "[FinalAscent]";

        // The lead vanilla hunts on: Scoutmaster's attackHeightDelta.
        internal const float VanillaLead = 100f;

        // Only used to report where the hunt drops off.
        private const float Hysteresis = 20f;

        // The highest living climber more than this above the block's exit counts as
        // being on the next block.
        private const float ExitMargin = 10f;

        // The one field the scoutmaster reads for its lead.
        private static readonly AccessTools.FieldRef<Scoutmaster, float> Lead =
            AccessTools.FieldRefAccess<Scoutmaster, float>("attackHeightDelta");

        /// <summary>
        /// After one failure the scaling stays off for the rest of the process; nothing here resets
        /// it.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// True only inside LookForTarget, so Picked logs only picks made there.
        /// </summary>
        private static bool _inLook;
        private static bool _saidAny;
        private static ChainInstance _saidPlace;
        private static float _saidLead;

        /// <summary>
        /// High priority runs this ahead of normal-priority prefixes, so they already see the
        /// scaled lead.
        /// </summary>
        [HarmonyPatch(typeof(Scoutmaster), "LookForTarget")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static void Look(Scoutmaster __instance)
        {
            _inLook = true;
            Apply(__instance);
        }

        [HarmonyPatch(typeof(Scoutmaster), "LookForTarget")]
        [HarmonyPostfix]
        private static void Looked()
        {
            _inLook = false;
        }

        [HarmonyPatch(typeof(Scoutmaster), "VerifyTarget")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static void Verify(Scoutmaster __instance)
        {
            // A pick made while verifying is not logged as a fresh hunt.
            _inLook = false;
            Apply(__instance);
        }

        // A target picked by LookForTarget is logged with its lead over the next climber.
        [HarmonyPatch(typeof(Scoutmaster), "SetCurrentTarget")]
        [HarmonyPrefix]
        private static void Picked(Scoutmaster __instance, Character __0)
        {
            if (!_inLook || __instance == null || __0 == null || !FinalAscent.Active)
            {
                return;
            }

            // Keeps the highest other living, awake climber, so the logged gap is the target's
            // lead over that one.
            Character lowest = null;
            foreach (Character other in Character.AllCharacters)
            {
                if (other == null || other == __0 || other.isBot || other.data == null
                    || other.data.dead || other.data.fullyPassedOut)
                {
                    continue;
                }
                if (lowest == null || other.Center.y > lowest.Center.y)
                {
                    lowest = other;
                }
            }

            string beneath = lowest != null
                ? string.Format("{0:F0} u above '{1}'", __0.Center.y - lowest.Center.y, lowest.characterName)
                : "alone";
            Plugin.Log.LogInfo(
                $"{Tag} Scoutmaster: vanilla hunt on '{__0.characterName}' at y {__0.Center.y:F0} - {beneath} " +
                $"(needs {Lead.Invoke(__instance):F0} u).");
        }

        private static void Apply(Scoutmaster him)
        {
            // Outside a chain build the field is never written, so vanilla's own value stands.
            if (_broken || him == null || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild)
            {
                return;
            }

            try
            {
                // Example: a share of 1.5 gives a 150 u lead.
                float vanilla = VanillaLead * Share(out ChainInstance place);
                Lead.Invoke(him) = vanilla;
                Say(place, vanilla);
            }
            catch (System.Exception ex)
            {
                // Set before the fallback write, so a throwing fallback cannot bring a retry on
                // every call.
                _broken = true;
                Plugin.Log.LogWarning(
                    Tag + " Scoutmaster reach scaling failed and stays off - vanilla's 100 u lead from now on: " + ex);
                try
                {
                    // Puts back the vanilla lead in case a scaled value was already written.
                    Lead.Invoke(him) = VanillaLead;
                }
                catch (System.Exception)
                {
                }
            }
        }

        // The block of the current stage, or the next one once the highest climber has
        // passed the current block's exit and the next block's share is larger.
        internal static float Share(out ChainInstance place)
        {
            place = null;

            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            List<ChainInstance> instances = FinalAscentChain.Instances;
            // No stage, or an ordinal outside the chain, keeps the vanilla lead with place left
            // null.
            if (stage == null || stage.Ordinal < 0 || stage.Ordinal >= instances.Count)
            {
                return 1f;
            }
            place = instances[stage.Ordinal];
            float share = ShareOf(place);

            Character leader = FinalAscentScoutmasterSafe.Highest();
            // The switch happens only when the next block's share is larger, so crossing into a
            // smaller block never lowers the lead before the stage itself advances.
            if (leader != null && stage.Ordinal + 1 < instances.Count
                && leader.Center.y > place.Exit.y + ExitMargin)
            {
                ChainInstance onward = instances[stage.Ordinal + 1];
                float next = ShareOf(onward);
                if (next > share)
                {
                    place = onward;
                    share = next;
                }
            }
            return share;
        }

        // A grown block's share of the vanilla lead: its planned height plus the growth,
        // over the planned height. Anything not grown in height keeps the vanilla lead.
        private static float ShareOf(ChainInstance place)
        {
            // Flat blocks, blocks with a ModId and blocks not grown upward keep the vanilla lead.
            if (place == null || place.Flat || place.ModId != null || place.Grow.y <= 0f)
            {
                return 1f;
            }
            var vanilla = FinalAscentGrow.PlanOf(place.Kind);
            // Written as !(Whole > 0f) so a NaN height also falls back to 1.
            if (vanilla.Axis != ScaleAxis.Height || !(vanilla.Whole > 0f))
            {
                return 1f;
            }
            // Example: planned 400 u, grown 200 u, gives (400 + 200) / 400 = 1.5.
            return (vanilla.Whole + place.Grow.y) / vanilla.Whole;
        }

        // Logged once per block and lead.
        private static void Say(ChainInstance place, float lead)
        {
            // A change under half a unit in the same block counts as the same lead and is not
            // logged again.
            if (_saidAny && ReferenceEquals(place, _saidPlace)
                && Mathf.Abs(lead - _saidLead) < 0.5f)
            {
                return;
            }
            _saidAny = true;
            _saidPlace = place;
            _saidLead = lead;

            string where = place != null
                ? $"slot {place.Index + 1} {(place.Flat ? "=" : "")}{place.Kind} {place.Percent} %"
                : "outside the chain";
            Plugin.Log.LogInfo(
                $"{Tag} Scoutmaster: ahead-of-group lead in {where}: {lead:F0} u " +
                $"(vanilla {VanillaLead:F0}), hunt dropped below {lead - Hysteresis:F0} u.");
        }
    }
}
