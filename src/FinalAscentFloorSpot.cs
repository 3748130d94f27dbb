using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The place a fog phenomenon is laid: a random bearing off the hub, arc-bounded, ray-grounded,
/// with room above the ground and a clear line back to the hub.
/// </summary>
internal static class FinalAscentFloorSpot
{
    const float FromAbove = 1.5f, Drop = 12f, Clearance = 0.5f;

    static int Solid =>
        (int)HelperFunctions.terrainMapMask | (int)HelperFunctions.DefaultMask;

    /// <summary>
    /// At the airport the place is picked here; everywhere else the pick is left to
    /// <c>FinalAscentSpot.Toward</c>.
    /// </summary>
    internal static bool Toward(Vector3 hub, Vector3 heading, float arc,
        float nearest, float furthest, int tries, out Vector3 where)
    {
        if (!FinalAscentPlace.AtAirport()) return FinalAscentSpot.Toward(hub, heading, arc, nearest, furthest, tries, out where);
        Vector3 around = new Vector3(heading.x, 0f, heading.z);
        // A heading shorter than 0.1 (squared length 0.01) counts as no direction.
        bool directed = around.sqrMagnitude > 0.01f;
        if (directed) around.Normalize();
        float bearing = directed ? Mathf.Atan2(around.z, around.x) : 0f;
        // The arc is a half-width in degrees, clamped to 1–180. An arc of 180 gives ±π, which is a
        // full circle.
        float half = Mathf.Clamp(arc, 1f, 180f) * Mathf.Deg2Rad;
        int solid = Solid;

        for (int attempt = 0; attempt < tries; attempt++)
        {
            float radians = directed ? bearing + Random.Range(-half, half) : Random.value * Mathf.PI * 2f;
            Vector3 outdoors = hub + new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians))
                                   * Random.Range(nearest, furthest)
                                   + Vector3.up * FromAbove;
            // The ray starts 1.5 above the hub's height and reaches 12 below it, 13.5 in total.
            // Ground further down is missed.
            if (!Physics.Raycast(outdoors, Vector3.down, out RaycastHit ray,
                                 FromAbove + Drop, solid, QueryTriggerInteraction.Ignore)) continue;
            Vector3 spot = ray.point + Vector3.up * Clearance;
            // A sphere of radius 0.35 at 0.9 above the hit must be free of solids, leaving room
            // for the item.
            if (Physics.CheckSphere(spot + Vector3.up * 0.4f, 0.35f, solid, QueryTriggerInteraction.Ignore)) continue;
            // Rejects spots hidden from the hub behind solid ground or walls.
            if (Physics.Linecast(hub, spot + Vector3.up * 0.5f, solid, QueryTriggerInteraction.Ignore)) continue;
            where = spot;
            return true;
        }
        where = hub;
        return false;
    }
}
