namespace TrueFinalAscent
{
    /// <summary>
    /// The statue looks of the rest camps. The rest self test casts these to ChainKind and expects the look
    /// kind of each: so each statue carries the value of the kind whose statue it is (Shore 1, Alpine 4,
    /// Mesa 5, Kiln 7 which looks as Caldera, Citadel 9 which looks as Gloom).
    /// </summary>
    internal enum Loot
    {
        StatueStatu = 1,
        StatuSpider = 4,
        StatuMonster = 5,
        StatuTikiRed = 7,
        StatuCapyMedium = 9
    }
}
