using BepInEx;
using UnityEngine;

namespace TrueFinalAscent;

/// Runs the creature freeze once per frame and records the time it took
/// with the probe.
internal sealed class FinalAscentShockFrostCreatureClock : MonoBehaviour
{
    private void Update()
    {
        // The timestamp is read right before Tick so the recorded span covers only the freeze.
        long started = FinalAscentShockFrostProbe.Now;
        FinalAscentShockFrostCreatures.Tick();
        FinalAscentShockFrostProbe.Add(7, started);
    }
}
