/*
 * Each physics step, finds the FinalAscentFlood on this object, retrying until found, and calls
 * its GripStep.
 */
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentClampGrip : MonoBehaviour
    {
        private FinalAscentFlood _flood;

        private void FixedUpdate()
        {
            if (_flood == null) _flood = GetComponent<FinalAscentFlood>();
            if (_flood != null) _flood.GripStep();
        }
    }
}
