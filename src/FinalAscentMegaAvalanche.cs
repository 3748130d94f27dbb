using UnityEngine;

namespace TrueFinalAscent;

internal static class FinalAscentMegaAvalanche
{
    internal const float Rise = 3f;

    internal const float Pace = 1.35f;

    internal const float Body = 1.5f;

    internal const float Hard = 2f;

    internal const float ColdMost = 0.6f;

    internal const float Bulk = 1.5f;

    internal const float Shake = 1.4f;

    internal const float ClimbReach = 30f;

    private const float ClimbProbe = 2.5f;

    /// <summary>
    /// Checks the player's center first. If that misses and the flow is a mega one, a
    /// player who is clinging is also checked at points below them, one probe step at a
    /// time, down to the climb reach. Returns -1 when nothing is hit.
    /// </summary>
    internal static int Reach(FinalAscentAvalancheFlow flow, Character me, float t)
    {
        Vector3 center = me.Center;
        int level = flow.Inside(center, t);
        // A center hit returns at once; probing below is only for mega flows and clinging players.
        if (level >= 0 || !flow.Mega || !Clinging(me))
        {
            return level;
        }

        // Probes at 2.5, 5, … 30 below the center: twelve points, nearest first, the first hit
        // wins.
        for (float probe = ClimbProbe; probe <= ClimbReach; probe += ClimbProbe)
        {
            level = flow.Inside(center - Vector3.up * probe, t);
            if (level >= 0)
            {
                return level;
            }
        }

        return -1;
    }

    /// <summary>
    /// True when the player has data and is climbing anything or clings as a ball body.
    /// </summary>
    private static bool Clinging(Character me)
    {
        // Missing data counts as not clinging.
        return me.data != null && (me.data.isClimbingAnything || FinalAscentBallBody.Clings(me));
    }
}
