namespace TrueFinalAscent
{
    // The phases of a Shock Frost round, in the order the round steps through them
    // (FinalAscentShockFrost steps one phase at a time, so the order matters).
    internal enum FrostPhase : int
    {
        Off = 0,
        Intro = 1,
        Frozen = 2,
        Cracking = 3,
        Thaw = 4
    }
}
