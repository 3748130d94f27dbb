using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Makes a bake see only the geometry that can matter to its pass.
    ///
    /// The renderer walk of a bake is handed to FinalAscentLightRenderers, which offers only the
    /// renderers that can fall in the pass's Z span (and, where set, its box and its own blocks).
    ///
    /// It is prefixed, so when no session is open PEAK's method runs exactly as before.
    /// </summary>
    [HarmonyPatch(typeof(LightVolume), "IterateRenderers")]
    internal static class FinalAscentLightRenderersPatch
    {
        private static bool Prefix(LightVolume __instance, System.Action<MeshRenderer> action)
        {
            // Serve returns false outside a session or chunked run. That lets PEAK's own walk
            // happen; true means the walk was already done here.
            return !FinalAscentLightRenderers.Serve(__instance, action);
        }
    }
}
