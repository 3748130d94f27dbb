namespace TrueFinalAscent
{
    // The type of the mod's own entries in Unity's player loop. The timing probes
    // (FinalAscentThriftProbe, FinalAscentLagoonFrames) put systems of this type around the
    // game's systems and find them again by it, to take them out; nothing else uses it.
    internal sealed class Mark
    {
    }
}
