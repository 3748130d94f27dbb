/*
 * Each BlendProfiles call bumps a blend counter; when Final Ascent is active in a chain build and
 * the incoming profile does not set InSpace, a leftover global InSpace is faded to zero by a
 * coroutine on the manager, except on a Nadir stage.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A space sky left on by an earlier profile is faded out when a profile that does not
    /// set it blends in. The Nadir stage keeps it.
    /// </summary>
    [HarmonyPatch(typeof(DayNightManager), "BlendProfiles")]
    internal static class FinalAscentVoidSky
    {
        private const string Tag = "[FinalAscent]";
        private const float Leaked = 0.5f;
        private static readonly int InSpace = Shader.PropertyToID("InSpace");
        private static int _blend;
        private static bool _fading;

        private static void Prefix(DayNightManager __instance, DayNightProfile profile)
        {
            // Each blend gets a new number, so older fade coroutines see a mismatch and stop.
            _blend++;
            if (__instance == null || profile == null || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Defines(profile))
            {
                _fading = false;
                return;
            }

            float inSpace = Shader.GetGlobalFloat(InSpace);
            bool continuing = _fading && inSpace > 0f;
            // A fade starts only from InSpace 0.5 or higher; below that it only carries on if a
            // fade was already running and InSpace is above zero.
            if (inSpace < Leaked && !continuing) return;

            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (stage != null && stage.Kind == ChainKind.Nadir)
            {
                _fading = false;
                return;
            }

            if (!continuing)
                Plugin.Log.LogInfo($"{Tag} Builder: space sky (InSpace {inSpace:F1}) fades out with the blend to '{profile.name}'.");
            _fading = true;
            __instance.StartCoroutine(Fade(_blend, inSpace));
        }

        private static bool Defines(DayNightProfile profile)
        {
            if (profile.globalStaticShaderFloats == null) return false;
            foreach (ShaderParameters one in profile.globalStaticShaderFloats)
                if (one != null && one.parameter == DayNightManager.ShaderParams.InSpace)
                    return true;
            return false;
        }

        // Stops as soon as another blend has begun.
        private static IEnumerator Fade(int blend, float from)
        {
            // t rises by half the frame time, so the fade takes about two seconds: starting from
            // 0.8, InSpace is 0.4 at t 0.5.
            for (float t = 0f; t < 1f; t += Time.deltaTime * 0.5f)
            {
                if (blend != _blend) yield break;
                Shader.SetGlobalFloat(InSpace, from * (1f - t));
                yield return null;
            }

            // The final zero and the flag reset are left to a newer blend if one began.
            if (blend == _blend)
            {
                Shader.SetGlobalFloat(InSpace, 0f);
                _fading = false;
            }
        }
    }
}
