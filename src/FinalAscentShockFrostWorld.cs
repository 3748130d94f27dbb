/*
 * Keeps one persistent object whose Update runs the freeze's world tick while the phase is not
 * Off, and times that tick under the probe's Coats part.
 */
using System;
using UnityEngine;

namespace TrueFinalAscent;

// one world-side host, switched on for the freeze; it switches itself off
// once the freeze is off
internal sealed class FinalAscentShockFrostWorld : MonoBehaviour
{
    static FinalAscentShockFrostWorld _instance;

    /// <summary>
    /// Creates the object once, kept across scene loads; later calls only re-enable it.
    /// </summary>
    internal static void Wake()
    {
        if (_instance == null)
        {
            var go = new GameObject("FA_ShockFrostWorld");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentShockFrostWorld>();
        }
        _instance.enabled = true;
    }

    void Update()
    {
        if (FinalAscentShockFrost.Phase == FrostPhase.Off)
        {
            // Disabled, Update stops until the next Wake.
            enabled = false;
            return;
        }
        long watch = FinalAscentShockFrostProbe.Now;
        // A throwing tick is logged, so the timing Add below still runs.
        try { FinalAscentShockFrostShell.Tick(); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[FinalAscent] Flash Freeze: world tick threw: {ex.Message}"); }
        FinalAscentShockFrostProbe.Add(FinalAscentShockFrostProbe.Coats, watch);
    }
}
