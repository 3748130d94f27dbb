/*
 * Drives the Kiln fog systems and the Kiln probe once per frame from LateUpdate, with an execution
 * order of 30000 so it runs after scripts with a lower order. Each system is guarded separately:
 * its first exception is logged and switches off only that system for the life of this component.
 * Screen captures requested by the probe run as a coroutine, one at a time.
 */
using System;
using System.Collections;
using UnityEngine;

namespace TrueFinalAscent
{
    [DefaultExecutionOrder(30000)]
    internal sealed class FinalAscentKilnInteriorDriver : MonoBehaviour
    {
        private bool _broken, _fogBroken, _cutBroken, _probeBroken;
        private bool _capturing;

        private void LateUpdate()
        {
            // Runs before the interior pass, so FinalAscentKilnInterior reads the height fog
            // globals after this pass has run in the same frame.
            if (!_fogBroken && FinalAscent.Active)
                try { FinalAscentBuilder.HeightFog.LateTick(); }
                catch (Exception ex) { _fogBroken = true; Plugin.Log.LogError($"[FinalAscent] Height fog late pass failed and is off for this session: {ex}"); }
            if (!_broken)
                try { FinalAscentKilnInterior.Tick(); }
                catch (Exception ex) { _broken = true; Plugin.Log.LogError($"[FinalAscent] Kiln interior failed and is off for this session: {ex}"); }
            if (!_cutBroken)
                try { FinalAscentKilnCut.Tick(); }
                catch (Exception ex) { _cutBroken = true; try { FinalAscentKilnCut.Stop(); } catch (Exception) { } Plugin.Log.LogError($"[FinalAscent] Kiln crater cut failed and is off for this session: {ex}"); }
            if (_probeBroken) return;
            try
            {
                if (!FinalAscent.Active && Plugin.Diagnosing) FinalAscentKilnProbe.TickVanilla();
                if (!_capturing && FinalAscentKilnProbe.TakeScreenRequest(out string why) && Plugin.Diagnosing)
                {
                    _capturing = true;
                    StartCoroutine(Capture(why));
                }
            }
            catch (Exception ex) { ProbeFailed(ex); }
        }

        /// <summary>
        /// Waits for the end of the frame before grabbing, then waits up to 10 s of unscaled time
        /// for the completion callback. On timeout it reports the give-up, and the temporary
        /// texture is released whenever one was returned.
        /// </summary>
        private IEnumerator Capture(string why)
        {
            yield return new WaitForEndOfFrame();
            bool done = false;
            RenderTexture small = null;
            try { small = FinalAscentKilnProbe.ScreenGrab(why, () => done = true); }
            catch (Exception ex) { ProbeFailed(ex); }
            float since = Time.unscaledTime;
            while (small != null && !done && Time.unscaledTime - since < 10f) yield return null;
            if (small != null) { if (!done) FinalAscentKilnProbe.ScreenGaveUp(why); RenderTexture.ReleaseTemporary(small); }
            _capturing = false;
        }

        private void ProbeFailed(Exception ex)
        {
            _probeBroken = true;
            Plugin.Log.LogError($"[FinalAscent] Kiln probe failed and is off for this session: {ex}");
        }
    }
}
