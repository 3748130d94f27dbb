using HarmonyLib;
using Photon.Pun;
using Zorro.Core;
using UnityEngine;

// the grow-in and wither-out of a mushroom model, and the RPCs that plant and uproot the
// bounce mushrooms on every client.
namespace TrueFinalAscent
{
    // scales a model up from nothing over GrowSeconds, and back down when it withers.
    internal sealed class FinalAscentShroomGrow : MonoBehaviour
    {
        private const float GrowSeconds = 1.4f;
        private Vector3 _full;
        private float _began;
        private bool _withering;
        private float _from;
        /// <summary>
        /// The full size is read before zeroing. While JustArrived is set, the model appears at
        /// full size with no growth.
        /// </summary>
        private void Awake()
        {
            _full = transform.localScale;
            _began = Time.time;
            if (FinalAscentCatchUp.JustArrived) { enabled = false; return; }   // already grown, whatever the stopwatch says
            transform.localScale = Vector3.zero;
        }
        
        // changes the size it grows to
        internal void Shrink(float factor)
        {
            _full *= factor;
            if (!enabled) transform.localScale = _full; // already grown: shrinks now
        }
        
        // withers it from exactly where it was, then destroys it.
        internal void Wither()        {            if (_withering) return;            _from = Mathf.Clamp01((Time.time - _began) / GrowSeconds);            _began = Time.time;            _withering = true;            enabled = true;        }
        private void Update()
        {
            float t = (Time.time - _began) / GrowSeconds;
            if (_withering)      {          float back = _from - t;          if (back <= 0f) { enabled = false; Destroy(gameObject); return; }          transform.localScale = _full * Mathf.SmoothStep(0f, 1f, back);          return;      }
            if (t >= 1f) { transform.localScale = _full; enabled = false; return; }
            transform.localScale = _full * Mathf.SmoothStep(0f, 1f, t);
        }
    }

    // the RPC target for the bounce mushrooms, attached to every character's PhotonView.
    public class FinalAscentShroomSync : MonoBehaviour
    {
        /// <summary>
        /// Both RPCs act on every client that receives them, and the plant is rebuilt from plain
        /// floats, a byte and ints.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentShroom(float x, float y, float z, byte kind,
                                          float yaw, float size, int id, int stage)
        {
            FinalAscentBounceShrooms.Plant(new Vector3(x, y, z), kind, yaw, size, id, stage);
        }

        [PunRPC]
        public void RPC_FinalAscentShroomsGone(int[] ids)
        {
            FinalAscentBounceShrooms.Uproot(ids);
        }
    }
}
