/*
 * Relays salute, drop and poof events to all clients through a component added to each character's
 * PhotonView, and hands received events to FinalAscentScoutWatch. Harmony patches replace the
 * Scoutmaster's Update while the watch or its finale runs, and swallow his update errors at the
 * airport. Another patch doubles the status his throw adds on Nightmare. The last one eases the
 * sky colours towards the void biome's profile during the watch.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Relays the Scoutmaster's salute and drop events, and the marker's poof, to every client
    /// over the local character's photon view.
    public class FinalAscentScoutWatchSync : MonoBehaviour
    {
        internal const int Salute = 1;
        internal const int Drop = 2;

        /// <summary>
        /// Sends through the local character's view to every client, the sender included, so the
        /// sender handles its own event in the same handler. Without a local character or view the
        /// event is dropped.
        /// </summary>
        internal static void Send(int kind, int id)
        {
            Character c = Character.localCharacter;

            if ((Object)c != (Object)null && (object)c.refs != null && (Object)c.refs.view != (Object)null)
            {
                c.refs.view.RPC("RPC_FinalAscentWatch", RpcTarget.All, new object[] { kind, id });
            }
        }

        /// The marker hit near his feet: every client is told where.
        internal static void Puff(Vector3 at)
        {
            Character c = Character.localCharacter;

            if ((Object)c != (Object)null && (object)c.refs != null && (Object)c.refs.view != (Object)null)
            {
                c.refs.view.RPC("RPC_FinalAscentWatchPoof", RpcTarget.All, new object[] { at });
            }
        }

        /// <summary>
        /// The handler names must match the strings passed to RPC in Send and Puff.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentWatchPoof(Vector3 at) { FinalAscentScoutWatch.Poofed(at); }

        [PunRPC]
        public void RPC_FinalAscentWatch(int kind, int id)
        {
            // Kinds other than Salute and Drop are ignored.
            if (kind == Salute) { FinalAscentScoutWatch.Saluted(id); return; }
            if (kind == Drop) { FinalAscentScoutWatch.Dropped(id); }
        }
    }

    /// Adds the relay to every character's photon view and refreshes its RPC cache.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentScoutWatchAttach
    {
        /// <summary>
        /// Adds at most one relay per view, so every RPC runs once. The refresh makes PUN see the
        /// new component's PunRPC methods.
        /// </summary>
        static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();

            if ((Object)view == (Object)null) { return; }
            if ((Object)view.GetComponent<FinalAscentScoutWatchSync>() != (Object)null) { return; }

            view.gameObject.AddComponent<FinalAscentScoutWatchSync>();
            view.RefreshRpcMonoBehaviourCache();
        }
    }

    [HarmonyPatch(typeof(Scoutmaster), "Update")]
    internal static class FinalAscentScoutWatchDrive
    {
        static bool _saidFault;

        /// <summary>
        /// Returning false skips his own Update entirely while the watch or finale is active; Drive
        /// runs in its place.
        /// </summary>
        static bool Prefix(Scoutmaster __instance)
        {
            if (!FinalAscentScoutWatch.On && !FinalAscentScoutWatch.Finale) { return true; }

            FinalAscentScoutWatch.Drive(__instance);

            return false;
        }

        /// At the airport his update's errors are swallowed; the first one is logged once.
        static System.Exception Finalizer(System.Exception __exception)
        {
            // Outside the airport, or with no exception, the error passes on unchanged; returning
            // null there suppresses it.
            if (__exception == null || !FinalAscentPlace.AtAirport()) { return __exception; }

            if (!_saidFault)
            {
                _saidFault = true;
                Plugin.Log.LogWarning("[FinalAscent] Scoutmaster: his update fails in the airport (" +
                                      __exception.GetType().Name + ": " + __exception.Message +
                                      ") - further errors are swallowed; the weather's light and " +
                                      "static keep working.");
            }

            return null;
        }
    }

    /// On Nightmare the status his throw adds is doubled: the stock 0.3 before the single
    /// AddStatus call in IThrow is passed through Harm.
    [HarmonyPatch]
    internal static class FinalAscentScoutWatchThrow
    {
        /// <summary>
        /// IThrow is a coroutine, so the patch targets its enumerator's MoveNext, where the body
        /// runs.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Scoutmaster), "IThrow"));
        }

        internal static float Harm(float amount)
        {
            // Doubles only while the watch is on and Nightmare applies, so 0.3 becomes 0.6;
            // otherwise the amount passes through unchanged.
            if (!FinalAscentScoutWatch.On || !FinalAscentWeatherApi.Nightmare("watch")) { return amount; }

            return amount * 2f;
        }

        /// <summary>
        /// Counts AddStatus calls and, for each, looks back up to twelve instructions for a 0.3
        /// float constant. The code is patched only when there is exactly one call and the constant
        /// is found.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            System.Reflection.MethodInfo add = AccessTools.Method(typeof(CharacterAfflictions), "AddStatus");
            int at = -1;
            int calls = 0;

            for (int i = 0; i < list.Count; i++)
            {
                if (!list[i].Calls(add)) { continue; }

                calls++;

                for (int j = i - 1; j >= 0 && j >= i - 12; j--)
                {
                    if (list[j].opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && list[j].operand is float stock &&
                        Mathf.Approximately(stock, 0.3f))
                    {
                        at = j;
                        break;
                    }
                }
            }

            if (calls != 1 || at < 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Watch: vanilla's throw no longer fits - on " +
                                      "Nightmare it stays at 0.3.");
                return list;
            }

            // The call goes straight after the constant, so Harm takes 0.3 off the stack and
            // leaves its result for AddStatus.
            list.Insert(at + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(FinalAscentScoutWatchThrow), nameof(Harm))));
            return list;
        }
    }

    /// While the watch is on during Nightmare, the sky colours are eased towards the void
    /// biome's day/night profile over three seconds, and back out when it ends.
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentScoutWatchSky
    {
        const float FadeFor = 3f;

        static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
        static float _blend;
        static bool _said;

        static void Postfix(DayNightManager __instance)
        {
            float target = FinalAscentScoutWatch.On && FinalAscentWeatherApi.Nightmare("watch") ? 1f : 0f;

            // Moves by deltaTime / 3 per frame, so a full fade takes three seconds either way; at
            // 60 frames per second that is about 0.0056 per frame.
            _blend = Mathf.MoveTowards(_blend, target, Time.deltaTime / FadeFor);

            // At zero the game's own sky colours are left untouched.
            if (_blend <= 0f) { return; }

            DayNightProfile profile = Peak.VoidBiome.instance != null && Peak.VoidBiome.instance.segment != null
                ? Peak.VoidBiome.instance.segment.dayNightProfile
                : null;

            if (profile == null || profile.skyTopGradient == null || profile.skyMidGradient == null ||
                profile.skyBottomGradient == null)
            {
                // A missing profile is logged only once, and the sky is left as it is.
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogWarning("[FinalAscent] Watch: no Nadir light profile - the sky stays.");
                }

                return;
            }

            float t = __instance.timeOfDayNormalized;

            // Runs after UpdateCycle has set the globals, so each frame mixes the game's colour
            // with the void gradient at the same time of day, by _blend.
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), profile.skyTopGradient.Evaluate(t), _blend));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), profile.skyMidGradient.Evaluate(t), _blend));
            Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey), profile.skyBottomGradient.Evaluate(t), _blend));
        }
    }
}
