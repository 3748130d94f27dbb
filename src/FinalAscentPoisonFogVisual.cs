using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// Scales the ambient fog toward <c>Thick</c> of its value as the poison
    /// sky rises.
    /// </summary>
    [HarmonyPatch(typeof(AmbienceManager), "Update")]
    internal static class FinalAscentPoisonSight
    {
        static readonly int FogKey = Shader.PropertyToID("MAXFOG");
        const float Thick = 0.22f;

        static void Postfix()
        {
            float lift = FinalAscentPoisonSky.Lift;
            if (lift <= 0f) return;

            float fog = Shader.GetGlobalFloat(FogKey);
            // At full lift the fog limit drops to 0.22 of its value, for example 100 becomes 22.
            Shader.SetGlobalFloat(FogKey, Mathf.Lerp(fog, fog * Thick, lift));
        }
    }

    /// <summary>
    /// Poison Fog's cloud: pale violet puffs recoloured to a deep purple. Its
    /// thickness rides the poison sky's rise.
    /// </summary>
    internal static class FinalAscentPoisonVisual
    {
        static FinalAscentCloudWork _work;

        internal static void Install()
        {
            // The previous work is passed back in, so repeated installs reuse it rather than
            // stacking clouds.
            _work = FinalAscentCloudWork.Install(_work, How);
        }

        static readonly FinalAscentCloudWork.Recipe How = new FinalAscentCloudWork.Recipe
        {
            Handle   = "FA_PoisonCloud",
            Label    = "Giftwerk",
            Around   = 26f,
            FullRate = 430f,
            Lifetime = 5f,
            Smallest = 3f,
            Biggest  = 10f,
            Seed     = new Color(0.86f, 0.72f, 1.00f, 1f),   // pale violet
            Recolor  = new Color(0.62f, 0.12f, 1.00f, 0.502f),      // deep purple
            Density  = 0.75f,
            Thickness = () => FinalAscentPoisonSky.Lift
        };
    }
}
