namespace TrueFinalAscent
{
    /// <summary>
    /// What a shore island is used for. Plain (0) is the default of a new role array: an island nothing
    /// was assigned to. The others follow the order (and the salts 1 to 5) in which roles are assigned.
    /// </summary>
    internal enum IslandRole
    {
        Plain = 0,
        Grove = 1,
        Castaway = 2,
        Cove = 3,
        Reef = 4,
        Mole = 5
    }
}
