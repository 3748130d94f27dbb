using UnityEngine;

namespace TrueFinalAscent;

// How exposed to the wind the player is right now: open air upwind, or a rock, a wall, a
// roof, behind which there is nothing for the sand to get to. When exposed, the sand
// slows you.
internal static class FinalAscentSandCover
{
    // How far upwind the tests stand.
    private const float Wall = 12f;

    // How wide the grid of tests is, and how many rows and columns it has.
    private const float Wide = 22f;
    private const int Rows = 4;
    private const int Columns = 5;

    // The band of heights the rows cover.
    private const float Lowest = 0f;
    private const float Highest = 10f;

    // How often the exposure is tested, and how quickly the reading follows each test.
    private const float Every = 0.15f;
    /// <summary>
    /// Each test moves the reading about 45% of the way to the new value, since 1 - e^(-0.15 x 4)
    /// is about 0.45.
    /// </summary>
    private const float Ease = 4f;

    // The slowing at full exposure, unless the weather settings say otherwise.
    private const float Slow = 0.5f;
    private static float _clock;

    private static float _applied;
    /// <summary>
    /// The movement the slowing was taken from. _applied holds how much, so it can be given back
    /// exactly.
    /// </summary>
    private static CharacterMovement _braked;
    internal static float Exposed
    {
        get;
        private set;
    }

    internal static void Drive(Character me, Vector3 wind, float strength)
    {
        if (me == null || me.data == null || me.refs == null || strength <= 0f)
        {
            // With anything missing or no storm, the slowing is given back and the reading resets.
            FinalAscentSandCover.Release();
            return;
        }
        _clock -= Time.deltaTime;
        if (_clock <= 0f)
        {
            // Tests run every 0.15 seconds rather than every frame.
            _clock = FinalAscentSandCover.Every;
            // Exposure is measured at whoever is being watched, falling back to the player.
            Character watched = FinalAscentViewer.Viewer;
            FinalAscentSandCover.Probe((watched != null ? watched : me).Center, wind);
        }
        // A dead body is left as it is.
        if (me.data.dead)
        {
            return;
        }
        Brake(me, strength);
    }

    private static void Probe(Vector3 middle, Vector3 wind)
    {
        // The side axis runs across the wind and stays level with the ground.
        Vector3 side = Vector3.Cross(Vector3.up, wind).normalized;

        Vector3 start = middle - wind * FinalAscentSandCover.Wall;

        // A grid of tests on a plane facing into the wind, each jittered inside its own gap.
        // A test counts as free when nothing walls it off from the body, nor along the path
        // the sand takes to reach it.
        float gapHigh = 2.5f;
        // Four rows of 2.5 metres cover the 0 to 10 metre band. Five columns of 4.4 metres cover
        // the 22 metres, from -11 to 11.
        float gapAcross = FinalAscentSandCover.Wide / 5f;
        int free = 0;
        for (int up = 0; up < FinalAscentSandCover.Rows; up++)
        {
            for (int across = 0; across < FinalAscentSandCover.Columns; across++)
            {
                float height = FinalAscentSandCover.Lowest + (up + Random.value) * gapHigh;
                float offset = (across + Random.value) * gapAcross - FinalAscentSandCover.Wide * 0.5f;
                Vector3 spot = start + Vector3.up * height + side * offset;
                if (FinalAscentWeather.Walled(middle, spot)
                    || FinalAscentWeather.Walled(spot - wind * FinalAscentSandVisual.Shadow, spot))
                {
                    continue;
                }
                free++;
            }
        }
        // The fraction of the 20 tests that are free, from 0 to 1.
        float wanted = free / (float)(FinalAscentSandCover.Rows * FinalAscentSandCover.Columns);

        // Easing toward the reading rather than jumping, so a body crossing where the reading
        // changes does not judder.
        Exposed = Mathf.Lerp(Exposed, wanted, 1f - Mathf.Exp(-FinalAscentSandCover.Every * FinalAscentSandCover.Ease));
    }

    private static void Brake(Character me, float strength)
    {
        CharacterMovement movement = me.refs.movement;
        if (movement == null)
        {
            return;
        }
        if (FinalAscentWeatherApi.Spares(me, "sand"))
        {
            Unbrake();
            return;
        }
        if (FinalAscentSandCover._braked != null && FinalAscentSandCover._braked != movement)
        {
            FinalAscentSandCover._applied = 0f;
        }
        FinalAscentSandCover._braked = movement;

        // With the default of 0.5, the haboob slows by 0.65 at full strength. In the open storm at
        // exposure 0.6, the slowing is 0.3.
        float slow = FinalAscentWeatherApi.F("sand", "slow", FinalAscentSandCover.Slow);
        // The haboob rolls along the ground and slows everyone, cover or not, capped short of
        // a full stop.
        float target = FinalAscentHaboob.Rolling
            ? Mathf.Min(0.9f, slow * 1.3f) * Mathf.Clamp01(strength)
            : slow * FinalAscentSandCover.Exposed * Mathf.Clamp01(strength);
        // Only the difference is applied, so other changes the game makes to movementModifier are
        // kept.
        float change = target - FinalAscentSandCover._applied;
        if (Mathf.Abs(change) > 0.0005f)
        {
            movement.movementModifier -= change;
            FinalAscentSandCover._applied = target;
        }
    }

    private static void Unbrake()
    {
        if (FinalAscentSandCover._braked != null && FinalAscentSandCover._applied != 0f)
        {
            FinalAscentSandCover._braked.movementModifier += FinalAscentSandCover._applied;
        }
        FinalAscentSandCover._applied = 0f;
        FinalAscentSandCover._braked = null;
    }

    // Back to neutral, so nothing the last storm did carries over.
    internal static void Release()
    {
        FinalAscentSandCover.Unbrake();
        FinalAscentSandCover.Exposed = 0f;
        // A zero clock makes the next storm test exposure on its first frame.
        FinalAscentSandCover._clock = 0f;
    }
}
