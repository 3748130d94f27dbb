using System;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Runs the light region check once a frame. The first failure is logged and later ones
    /// stay quiet.
    /// </summary>
    internal sealed class FinalAscentLightRegionDriver : MonoBehaviour
    {
        /// <summary>
        /// The flag only mutes the log. Tick is still called every frame after a failure, so a
        /// later frame that passes works as usual.
        /// </summary>
        private bool _told;

        private void Update()
        {
            try
            {
                FinalAscentLightRegions.Tick();
            }
            catch (Exception ex)
            {
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogError("[FinalAscent] Light regions: swap check failed - " + ex);
                }
            }
        }
    }
}
