using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The persistent driver of the Solo hull gate: every frame it hands over to
    /// <see cref="FinalAscentSolo.GateTick"/>, which throttles itself to four ticks a second.
    /// </summary>
    internal sealed class FinalAscentHullGateDriver : MonoBehaviour
    {
        private void Update()
        {
            FinalAscentSolo.GateTick();
        }
    }
}
