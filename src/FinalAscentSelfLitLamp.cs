using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Scales a light by the self-lit level, from the intensity it had when this was put on it.
    /// The light is only written when the level has moved by 0.01 or more.
    /// </summary>
    internal sealed class FinalAscentSelfLitLamp : MonoBehaviour
    {
        private Light _lamp;
        private float _base;
        /// <summary>
        /// Starting at 1 means a level of 1 writes nothing, and the light keeps its base intensity.
        /// The first write comes when the level moves 0.01 or more away from 1.
        /// </summary>
        private float _wrote = 1f;

        internal static void Put(Light lamp)
        {
            FinalAscentSelfLitLamp l = lamp.gameObject.AddComponent<FinalAscentSelfLitLamp>();
            l._lamp = lamp;
            // Taken once here. Later outside changes to the intensity are overwritten on the next
            // write.
            l._base = lamp.intensity;
        }

        private void Update()
        {
            if (_lamp == null || !_lamp.enabled) return;
            float wanted = FinalAscentFlood.SelfLit;
            if (Mathf.Abs(wanted - _wrote) < 0.01f) return;
            _wrote = wanted;
            _lamp.intensity = _base * wanted;
        }
    }
}
