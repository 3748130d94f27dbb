namespace TrueFinalAscent
{
    /// <summary>
    /// The shape of a shore island. The first eight are the shapes the layout draws, in the order the
    /// island summary and self test count them (one slot each, 0 to 7); Round is 0, whose reach comes from
    /// its radius alone. Plain and Dry are the names the role checks use for it: a plain island and a large dry one
    /// (a low top) are drawn Round.
    /// </summary>
    internal enum IslandKind
    {
        Round = 0,
        Sandbar = 1,
        Organ = 2,
        Lagoon = 3,
        TwoLevel = 4,
        Dune = 5,
        Skerry = 6,
        Stack = 7,
        Plain = Round,
        Dry = Round
    }
}
