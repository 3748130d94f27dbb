/*
 * Harmony patches feed game events of the local character into the Daily run, run stats and badge
 * trackers, and keep the run ID readable after the game ends. The status patches note only
 * positive raises on a local, living character, measuring SetStatus raises for Stuck and Boil by
 * reading the status before and after the call. At game end winners are counted, and when forceWin
 * is set only characters passing FinalAscentDailyRun.ReallyWon count as proper winners. The run ID
 * is saved before EndGame and before a guest accepts a new one, while the host rejects incoming
 * IDs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Status gained by the local, living character counts towards the Daily run and its stats
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class FinalAscentDailyRunStatus
    {
        /// <summary>
        /// __result is AddStatus's return value, so only successful, positive additions count;
        /// Petrify is excluded here and noted through the AddPetrify patch instead.
        /// </summary>
        private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, bool __result)
        {
            try
            {
                if (__result && amount > 0f && statusType != CharacterAfflictions.STATUSTYPE.Petrify && __instance.character != null
                    && __instance.character.IsLocal && __instance.character.data != null && !__instance.character.data.dead)
                {
                    FinalAscentDailyRun.Noted(statusType, amount);
                    FinalAscentApoStats.Noted(statusType, amount);
                }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddPetrify", typeof(int))]
    internal static class FinalAscentDailyRunPetrify
    {
        // Petrification comes in whole points and is noted divided by 100
        private static void Postfix(CharacterAfflictions __instance, int petrify)
        {
            try
            {
                if (petrify > 0 && __instance.character != null
                    && __instance.character.IsLocal && __instance.character.data != null && !__instance.character.data.dead)
                {
                    // For example, petrify 25 is noted as 0.25 for both trackers.
                    FinalAscentDailyRun.Noted(CharacterAfflictions.STATUSTYPE.Petrify, petrify / 100f);
                    FinalAscentApoStats.Noted(CharacterAfflictions.STATUSTYPE.Petrify, petrify / 100f);
                }
            }
            catch (Exception) { }
        }
    }

    // SetStatus bypasses AddStatus: for these two statuses the raise is measured around the call
    [HarmonyPatch(typeof(CharacterAfflictions), "SetStatus")]
    internal static class FinalAscentDailyRunStuck
    {
        private static void Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, out float __state)
        {
            // __state carries the status value before the call for Stuck and Boil, and -1 for
            // every other type so that the postfix returns at once.
            __state = statusType is CharacterAfflictions.STATUSTYPE.Stuck or CharacterAfflictions.STATUSTYPE.Boil ? __instance.GetCurrentStatus(statusType) : -1f;
        }

        private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float __state)
        {
            try
            {
                if (__state < 0f || __instance.character == null || !__instance.character.IsLocal
                    || __instance.character.data == null || __instance.character.data.dead)
                {
                    return;
                }

                // Only increases count, so a SetStatus that lowers or keeps the value notes
                // nothing. Stuck going from 0.2 to 0.5 notes 0.3, which also goes to
                // FinalAscentWeatherHarm.
                float raise = __instance.GetCurrentStatus(statusType) - __state;
                if (raise > 0f)
                {
                    FinalAscentDailyRun.Noted(statusType, raise);
                    FinalAscentApoStats.Noted(statusType, raise);
                    FinalAscentWeatherHarm.Note(statusType, raise);
                }
            }
            catch (Exception) { }
        }
    }

    // Passing out of the local character is noted as well
    [HarmonyPatch(typeof(Character), "RPCA_PassOut")]
    internal static class FinalAscentDailyRunPassOut
    {
        private static void Postfix(Character __instance)
        {
            try
            {
                // The empty catch keeps a tracker error from escaping into the game's RPC
                // handling.
                if (__instance.IsLocal)
                {
                    FinalAscentDailyRun.PassedOut();
                    FinalAscentApoStats.PassedOut();
                }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_Die")]
    internal static class FinalAscentDailyRunDeath
    {
        // Deaths while arriving dead are not counted
        private static void Postfix(Character __instance)
        {
            try
            {
                // Apart from the two stat trackers, deaths also notify FinalAscentBadgeRun.
                if (__instance.IsLocal && !FinalAscentArrivingDead.Now)
                {
                    FinalAscentDailyRun.Died();
                    FinalAscentApoStats.Died();
                    FinalAscentBadgeRun.Died();
                }
            }
            catch (Exception) { }
        }
    }

    // Game end: counts the winners (only real wins when the win was forced) and whether the
    // local character won
    [HarmonyPatch(typeof(Character), "RPCEndGame")]
    internal static class FinalAscentDailyRunFinish
    {
        /// <summary>
        /// Looked up once by reflection; if the field is missing, every win counts as unforced and
        /// a single warning is logged.
        /// </summary>
        private static readonly FieldInfo ForceWin = AccessTools.Field(typeof(Character), "forceWin");
        private static bool _missingLogged;

        private static void Postfix()
        {
            try
            {
                // Called before the evaluation, so it happens even if the counting below throws.
                FinalAscentDailyRun.EndSeen();

                // forceWin marks a forced win
                bool forced = false;
                if (ForceWin is not null)
                {
                    // GetValue(null) reads forceWin as a static field; a non-bool value counts as
                    // not forced.
                    forced = ForceWin.GetValue(null) is bool wasForced && wasForced;
                }
                else if (!_missingLogged)
                {
                    _missingLogged = true;
                    Plugin.Log.LogWarning("[FinalAscent] Character.forceWin not found - forced wins stay undetected.");
                }

                int winners = 0, winnersProper = 0;
                // Three characters with won set, a forced win and ReallyWon true for one of them
                // give winners 3 and winnersProper 1.
                foreach (Character character in Character.AllCharacters)
                {
                    if (character != null && character.refs is not null && character.refs.stats != null && character.refs.stats.won)
                    {
                        winners++;
                        if (!forced || FinalAscentDailyRun.ReallyWon(character))
                        {
                            winnersProper++;
                        }
                    }
                }

                Character own = Character.localCharacter;
                // The local win additionally requires the local character to be alive at game end.
                bool localWon = own != null && own.refs is not null && own.refs.stats != null && own.refs.stats.won
                    && own.data != null && !own.data.dead && (!forced || FinalAscentDailyRun.ReallyWon(own));
                FinalAscentDailyRun.GameEnded(forced, winners, winnersProper, localWon);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Daily map: game end not evaluated ({exception.Message}).");
            }
        }
    }

    // A jump of the local player to segment 6 with a fog update stamps the Nadir
    [HarmonyPatch(typeof(MapHandler), "JumpToSegmentLogic")]
    internal static class FinalAscentDailyRunNadir
    {
        private static void Prefix(Segment newSegment, System.Collections.Generic.HashSet<int> playersToTeleport, bool updateFog)
        {
            try
            {
                if (newSegment == Segment.Segment6 && updateFog && PhotonNetwork.LocalPlayer is not null
                    && playersToTeleport is not null && playersToTeleport.Contains(PhotonNetwork.LocalPlayer.ActorNumber))
                {
                    FinalAscentDailyRun.OwnNadir();
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Daily map: Nadir stamp not queued ({exception.Message}).");
            }
        }
    }

    // Keeps the run ID before the game ends the run, so it stays available afterwards
    [HarmonyPatch(typeof(RunManager), "EndGame")]
    internal static class FinalAscentRunIdKeep
    {
        private static Guid _last = Guid.Empty;
        private static Guid _textFor = Guid.Empty;
        private static string _text = "";

        // The current (or last kept) run ID as 32-digit hex text, cached per run ID
        internal static string Text
        {
            get
            {
                // A live run ID takes precedence; once it reads as empty, the ID saved by Keep is
                // used.
                Guid id = RunManager.Instance != null ? RunManager.Instance.RunId : Guid.Empty;
                if (id == Guid.Empty)
                {
                    id = _last;
                }

                // The hex text is rebuilt only when the ID changes, and Guid.Empty gives an empty
                // string.
                if (id != _textFor)
                {
                    _textFor = id;
                    _text = id == Guid.Empty ? "" : id.ToString("N");
                }

                return _text;
            }
        }

        internal static void Keep()
        {
            // An empty ID never overwrites a saved one.
            if (RunManager.Instance != null && RunManager.Instance.RunId != Guid.Empty)
            {
                _last = RunManager.Instance.RunId;
            }
        }

        /// <summary>
        /// Runs before EndGame so the ID is saved while it is still set.
        /// </summary>
        private static void Prefix() => Keep();
    }

    // The host refuses an incoming run ID and notes it; guests keep the current run ID before
    // taking the new one
    [HarmonyPatch(typeof(RunManager), "RPC_ReceiveRunId")]
    internal static class FinalAscentRunIdKeepGuest
    {
        private static bool Prefix(string guid)
        {
            // Returning false skips the original method, so the host never takes an ID sent by
            // another client; a failure while recording it only logs a warning.
            if (PhotonNetwork.IsMasterClient)
            {
                try
                {
                    FinalAscentDailyRun.RunIdRefused(guid);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning($"[FinalAscent] RunId call: note not recorded ({exception.Message}).");
                }

                return false;
            }

            // A guest saves the current ID first, then returns true so the original method applies
            // the new one.
            FinalAscentRunIdKeep.Keep();
            return true;
        }
    }
}
