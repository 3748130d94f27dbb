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
        Thaw = 4,
        /// <summary>No round: the same as Off, under the name the item layer uses.</summary>
        None = Off,
        /// <summary>No round: the same as Off, under the name the hazard and trap layers use.</summary>
        Idle = Off
    }
}
