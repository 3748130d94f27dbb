namespace TrueFinalAscent
{
    // The chain forms the endgame checks ask for, by their endgame names.
    internal static class EndgameForm
    {
        /// <summary>The peak is reached ascending: a block climbed up.</summary>
        internal const ChainForm Peak = ChainForm.Up;
    }
}
