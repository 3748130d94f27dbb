namespace TrueFinalAscent
{
    /// <summary>
    /// Names the roles of the forest's spawner rows by what they stand on: callers compare a row's
    /// <see cref="FinalAscentGrow.ForestRole"/> with these, and a floor row is a row at the foot.
    /// </summary>
    internal static class SpawnRole
    {
        internal const FinalAscentGrow.ForestRole Floor = FinalAscentGrow.ForestRole.Foot;
    }
}
