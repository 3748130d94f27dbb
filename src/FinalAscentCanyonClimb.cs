namespace TrueFinalAscent
{
    /// <summary>Who is climbing a rope (the canyon's ropes among them) while the flood rises.</summary>
    internal static class FinalAscentCanyonClimb
    {
        /// <summary>Whether the character is climbing a rope now.</summary>
        internal static bool OnRope(Character character)
        {
            return character != null && character.data != null && character.data.isRopeClimbing;
        }

        /// <summary>How many characters hold a rope now.</summary>
        internal static int Holds
        {
            get
            {
                int count = 0;
                foreach (Character character in Character.AllCharacters)
                    if (OnRope(character)) count++;
                return count;
            }
        }
    }
}
