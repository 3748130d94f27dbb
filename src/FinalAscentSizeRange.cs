/*
 * Turns a character's size factor into multipliers for reach and push, using 1 for a null
 * character or when no size change is active.
 */
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentSizeRange
    {
        internal const float MegaReach = 2f;

        internal static float Local()
        {
            if (!FinalAscentSizeBody.Any)
            {
                return 1f;
            }
            return FinalAscentSizeBody.FactorOf(Character.localCharacter);
        }

        internal static float Of(Character who)
        {
            if (!FinalAscentSizeBody.Any || who == null)
            {
                return 1f;
            }
            return FinalAscentSizeBody.FactorOf(who);
        }

        internal static float Reach(Character who)
        {
            float factor = Of(who);
            // Normal or shrunk factors pass through unchanged, and a NaN factor also takes this
            // branch.
            if (!(factor > 1f))
            {
                return factor;
            }
            // Grown reach rises from 1 to MegaReach with growth; Grown 0.5 gives 1.5.
            return Mathf.Lerp(1f, MegaReach, FinalAscentSizeBody.Grown(who));
        }

        internal static float LocalReach()
        {
            return Reach(Character.localCharacter);
        }

        internal static float Push(Character who)
        {
            float factor = Of(who);
            if (!(factor > 1f))
            {
                return factor;
            }
            // Grown push falls from 1 to a third; Grown 0.5 gives about 0.67.
            return Mathf.Lerp(1f, 1f / 3f, FinalAscentSizeBody.Grown(who));
        }
    }
}
