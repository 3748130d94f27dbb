using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// while the local character stands in the hold, the player-position shader
// global is parked far below the world and the game's own update is skipped
[HarmonyPatch(typeof(PlayerShaderParams), "Update")]
internal static class FinalAscentShockFrostStiffPlants
{
    static readonly int Pos = Shader.PropertyToID("PlayerPos");
    /// <summary>
    /// The y value lies far below the world, so no plant finds the player near.
    /// </summary>
    static readonly Vector4 Nowhere = new Vector4(0f, -100000f, 0f, 0f);

    static bool Prefix()
    {
        var local = Character.localCharacter;
        if (local == null || !FinalAscentShockFrost.HoldsAt(local.Center)) return true;
        Shader.SetGlobalVector(Pos, Nowhere);
        // Returning false skips the game's Update, so it cannot overwrite the parked value this
        // frame.
        return false;
    }
}
