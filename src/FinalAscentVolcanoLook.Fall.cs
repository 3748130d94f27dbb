using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentVolcanoLook
    {
        // Fractional particles carried from frame to frame.
        private float _flakesOwed, _embersOwed;

        /// <summary>
        /// The ash fall around the eye: grey flakes sinking and a few embers rising in a box
        /// around the camera, emitted in proportion to the ash (0..1). No ash or no camera
        /// stops the fall and clears what is in the air. Rates and sizes are guesses.
        /// </summary>
        private void Fall(float ash, Camera eye)
        {
            if (ash <= 0f || eye == null)
            {
                _flakesOwed = _embersOwed = 0f;
                if (_flakes != null) _flakes.Clear();
                if (_embers != null) _embers.Clear();
                return;
            }
            if (_flakes == null) _flakes = Drift("FA_VolcanoFlakes", _flakeMat, 600, 6f, 10f, 0.02f, 0.05f, -0.3f, -0.6f);
            if (_embers == null && _emberMat != null && _emberMat != _flakeMat) _embers = Drift("FA_VolcanoEmbers", _emberMat, 80, 2f, 4f, 0.03f, 0.06f, 0.6f, 0.2f);
            Vector3 at = eye.transform.position;
            _flakesOwed += Mathf.Clamp01(ash) * 60f * Time.deltaTime;
            _embersOwed += Mathf.Clamp01(ash) * 6f * Time.deltaTime;
            if (_flakes != null)
            {
                _flakes.transform.position = at;
                int n = (int)_flakesOwed;
                if (n > 0) { _flakes.Emit(n); _flakesOwed -= n; }
            }
            if (_embers != null)
            {
                _embers.transform.position = at;
                int n = (int)_embersOwed;
                if (n > 0) { _embers.Emit(n); _embersOwed -= n; }
            }
        }
    }
}
