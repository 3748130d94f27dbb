namespace TrueFinalAscent
{
    // What a Shock Frost round does at the room's level (FinalAscentShockFrost fills it when a
    // round starts; a value, so the round's copy is never null).
    internal struct FrostTier
    {
        /// <summary>Seconds between two cold bites while climbing.</summary>
        internal float ClimbEvery;
        /// <summary>Cold added per bite while climbing.</summary>
        internal float ClimbBite;
        /// <summary>Chance that a grab slips.</summary>
        internal float SlipChance;
        /// <summary>Cold added by a fall.</summary>
        internal float FallCold;
        /// <summary>Cold added by sinking into frozen water: half the fall cold.</summary>
        internal float SinkCold;
        /// <summary>The pull along a frozen wall (negative slides down).</summary>
        internal float WallSlide;
        /// <summary>Set only when a mod asked for its own slide value.</summary>
        internal bool WallPull;
        /// <summary>Chance that a wall grab slips.</summary>
        internal float WallSlip;
        /// <summary>Seconds a slip lasts.</summary>
        internal float SlipFor;
        /// <summary>Top speed of a slip.</summary>
        internal float SlipPeak;
        /// <summary>Cold per second in steps (Normal 1, Impossible 2, Nightmare 4).</summary>
        internal float GloomFactor;
        /// <summary>A touch breaks the ice (Nightmare).</summary>
        internal bool TouchBreaks;
    }
}
