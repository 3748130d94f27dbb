/*
 * Holds character spawns while FinalAscentBuilder.Awaited is set. A host spawn is simply refused,
 * while new-player and reconnect RPCs are captured as closures and replayed once the builder
 * reports Ready. Only the latest held call is kept. One coroutine on the plugin instance polls
 * every frame and gives up after the keep-alive budget, or after IdleLimit seconds with no build
 * running. _replaying lets the replayed call through the prefixes, and for Settling seconds after
 * a replay, unblocked guest spawns are refused.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch]
    internal static class FinalAscentSpawnGate
    {
        private const string Tag = "[FinalAscent]";
        private static bool _replaying;

        // the hold gives up after 120 s WHEN NO BUILD IS RUNNING any more. It is NOT
        // measured from Prepare. Once time is up we replay the call either way - better a wrong spawn
        // than an infinite load.
        private const float IdleLimit = 120f;

        /// <summary>
        /// This converts a millisecond budget to seconds; for example, 60000 ms caps the wait at 60
        /// s.
        /// </summary>
        private static float Longest { get { return FinalAscentKeepAlive.BudgetDuringBuildMs / 1000f; } }

        private static float _replayedAt = float.NegativeInfinity;
        private const float Settling = 1.5f;
        private static System.Action _pending;
        private static string _pendingKind;
        private static CharacterSpawner _pendingSpawner;
        private static int _calls;
        private static Coroutine _waiter;

        /// <summary>
        /// The replayed call re-enters the patched method, and _replaying makes it pass here.
        /// </summary>
        private static bool Blocked { get { return FinalAscentBuilder.Awaited && !_replaying; } }

        [HarmonyPatch(typeof(CharacterSpawner), "SpawnHostCharacter")]
        [HarmonyPrefix]
        private static bool BeforeHostSpawn()
        {
            // Host spawns are dropped rather than held, so nothing replays them later.
            return !Blocked;
        }

        [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_NewPlayerSpawn))]
        [HarmonyPrefix]
        private static bool BeforeGuestSpawn(CharacterSpawner __instance, Segment currentMapStage, bool canRevive, int lastReviveSegment, PhotonMessageInfo info)
        {
            // Hold returns true when it took the call, so the prefix returns false and skips the
            // original. With no plugin instance, Hold returns false and the original runs.
            return Blocked ? !Hold(__instance, "new arrival", () => __instance.RPC_NewPlayerSpawn(currentMapStage, canRevive, lastReviveSegment, info))
                           : Pass();
        }

        [HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.RPC_ReconnectingPlayerSpawn))]
        [HarmonyPrefix]
        private static bool BeforeGuestReturn(CharacterSpawner __instance, Segment currentMapStage, ReconnectData reconnectData, SerializableRunBasedValues achievementData, bool canRevive, int lastReviveSegment, PhotonMessageInfo info)
        {
            return Blocked ? !Hold(__instance, "reconnect", () => __instance.RPC_ReconnectingPlayerSpawn(currentMapStage, reconnectData, achievementData, canRevive, lastReviveSegment, info))
                           : Pass();
        }

        private static bool Pass()
        {
            if (_replaying)
            {
                return true;
            }
            _pending = null;
            _pendingSpawner = null;
            // An unblocked call also discards any held call. Inside the settling window it is
            // skipped; for example, after a replay at 100.0 s, a call at 101.0 s is dropped and
            // one at 101.5 s runs.
            return Time.realtimeSinceStartup - _replayedAt >= Settling;
        }

        private static bool Hold(CharacterSpawner spawner, string kind, System.Action call)
        {
            if (Plugin.Instance == null) return false;
            _pending = call;            // only the last
            _pendingKind = kind;
            _pendingSpawner = spawner;
            _calls++;
            // While a waiter already runs, later calls only replace the closure and bump the
            // count; the coroutine replays the newest.
            if (_waiter != null) return true;
            _calls = 1;
            Plugin.Log.LogInfo(Tag + " Spawn call (" + kind + ") arrived while the mountain is still being built" +
                               " - it is held until the build including the light bake is done.");
            _waiter = Plugin.Instance.StartCoroutine(WaitThenReplay());
            return true;
        }

        private static IEnumerator WaitThenReplay()
        {
            float waited = 0f, idle = 0f;
            string gaveUp = null;
            while (!FinalAscentBuilder.Ready)
            {
                var step = Time.unscaledDeltaTime;
                waited += step;
                // idle restarts from zero whenever a build runs, so IdleLimit counts only unbroken
                // non-building time.
                idle = FinalAscentBuilder.Building ? 0f : idle + step;
                if (idle >= IdleLimit)
                {
                    gaveUp = $"no build has been running for {idle:F0}s, and the mountain does not report ready";
                    break;
                }
                if (waited >= Longest)
                {
                    gaveUp = $"after {waited:F0}s - Photon cannot hold a build longer than that";
                    break;
                }
                yield return null;
            }

            // State is cleared before the checks so that a later Hold can start a fresh waiter.
            _waiter = null;
            var call = _pending;
            var kind = _pendingKind;
            var spawner = _pendingSpawner;
            var heldCalls = _calls;
            _pending = null;
            _pendingSpawner = null;
            _calls = 0;
            // A pass-through call made during the wait nulls _pending, and then nothing is
            // replayed.
            if (call == null) yield break;

            if (spawner == null)
            {
                Plugin.Log.LogWarning(Tag + " The spawner vanished before the mountain stood - the held call lapses.");
                yield break;
            }
            // If the player has already spawned by another path, replaying would spawn a second
            // character.
            if (HasSpawned(spawner) || Character.localCharacter != null)
            {
                yield break;
            }

            if (gaveUp != null)
            {
                Plugin.Log.LogWarning(Tag + " Spawn call (" + kind + ") is replayed WITHOUT a finished mountain: " + gaveUp +
                                      ". Better to spawn wrongly than to starve on the loading screen.");
            }
            else
            {
                Plugin.Log.LogInfo(Tag + " Mountain with light bake stands after " + waited.ToString("F1") + "s - the latest held " +
                                   "spawn call (" + kind + ") is replayed (" + heldCalls + " host calls during the wait).");
            }
            _replaying = true;
            _replayedAt = Time.realtimeSinceStartup;
            try
            {
                // While _replaying is true, Blocked is false and Pass returns true, so the
                // original RPC body runs.
                call();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError(Tag + " Replayed spawn call throws: " + e);
            }
            finally
            {
                _replaying = false;
            }
        }

        /// <summary>
        /// This gives direct access to CharacterSpawner's non-public hasSpawnedPlayer field.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterSpawner, bool> HasSpawned =
            AccessTools.FieldRefAccess<CharacterSpawner, bool>("hasSpawnedPlayer");
    }
}
