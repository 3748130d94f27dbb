namespace TrueFinalAscent;

// Cactus Rain ended at a campfire brings no ball phase: the campfire pause asks to skip the next
// phase before the rain stops (SkipNext) and lifts the ask again right after (KeepNext).
internal static partial class FinalAscentBallMode
{
    /// <summary>No phase: the same as Stage.None.</summary>
    internal const Stage Off = Stage.None;

    private static bool _skipNext;

    /// <summary>The next end of Cactus Rain starts no ball phase.</summary>
    internal static bool Skipping => _skipNext;

    /// <summary>Asks that the next end of Cactus Rain brings no ball phase.</summary>
    internal static void SkipNext()
    {
        _skipNext = true;
    }

    /// <summary>Lifts the ask: later rain ends bring their phase again.</summary>
    internal static void KeepNext()
    {
        _skipNext = false;
    }
}
