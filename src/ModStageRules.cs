using System.Collections.Generic;
using JetBrains.Annotations;
using TrueFinalAscent.Api;

namespace TrueFinalAscent;

/// <summary>
/// A mod stage registration: its biome, canvas name, ascent setting, fog pace, the frame parts it drops
/// and its climate weights, keyed by what came before.
/// </summary>
internal sealed class ModStageRules
{
    /// <summary>The stage.</summary>
    internal TfaBiome Biome;

    /// <summary>The ascent setting; -1 when none is set.</summary>
    internal int Place = -1;

    /// <summary>The rise of the canvas width (0 adds none).</summary>
    internal int Rise;

    /// <summary>The fog pace (1 the vanilla).</summary>
    internal float FogPace = 1f;

    /// <summary>The parts it drops of the run's ground.</summary>
    internal TfaFrameParts Drop;

    /// <summary>What the stage's ground is called; null leaves it the island's.</summary>
    [CanBeNull] internal string Where;

    /// <summary>The climate weights, keyed by what came before; null none.</summary>
    [CanBeNull] internal Dictionary<string, int> Weathers;

    /// <summary>Whether the registration drops the part.</summary>
    internal bool Drops(TfaFrameParts part) { return (Drop & part) != 0; }

    /// <summary>Whether the registration is a plain one: no drops, weathers, rise or fog pace change.</summary>
    internal bool Plain { get { return Drop == 0 && FogPace == 1f && Weathers == null && Rise == 0; } }

    /// <summary>The weight for a key, falling back to "*"; 0 (and listed false) if neither is listed.</summary>
    internal int WeightOf(string key, out bool listed)
    {
        // Without a weather table no key is listed, so the weight is 0 and listed is false.
        if (Weathers != null)
        {
            int weight;
            // A null key skips the exact lookup, since Dictionary throws on a null key, and goes
            // straight to the "*" fallback.
            if (key != null && Weathers.TryGetValue(key, out weight))
            {
                listed = true;
                return weight;
            }
            // "*" is the catch-all weight for any key that has no entry of its own.
            if (Weathers.TryGetValue("*", out weight))
            {
                listed = true;
                return weight;
            }
        }
        listed = false;
        return 0;
    }
}
