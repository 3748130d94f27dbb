using UnityEngine;

namespace TrueFinalAscent
{
    // The extreme rain: a downpour. The rain grows heavy (Heavy eases in and out), walls pull
    // harder and a climber may lose their grip, and the water drives up from below the group
    // (FinalAscentFlood.Drive) until the downpour ends.
    internal sealed class FinalAscentDownpour : MonoBehaviour
    {
        private const string Key = "rain";
        /// <summary>Seconds the heaviness takes to come or go.</summary>
        private const float EaseSeconds = 6f;
        /// <summary>Chance per check that a climber's grip lets go in the downpour.</summary>
        internal const float LetGo = 0.15f;
        /// <summary>The grip costs this much more in the downpour.</summary>
        private const float GripFactor = 1.5f;
        /// <summary>Where the water starts under the lowest climber, and how high it may rise above it.</summary>
        private const float Below = 20f, Above = 15f;

        private static FinalAscentDownpour _instance;
        private static bool _driving;
        private static float _top;

        /// <summary>The downpour runs: the rain runs in its extreme version.</summary>
        internal static bool On => FinalAscentWeather.RunsExtreme(Key);

        /// <summary>How heavy the rain is, 0 (plain rain) to 1 (full downpour).</summary>
        internal static float Heavy { get; private set; }

        /// <summary>The downpour's driver exists; the rain calls this every frame it falls.</summary>
        internal static void Ensure()
        {
            if (_instance != null) return;
            var host = new GameObject("FA_Downpour");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentDownpour>();
        }

        /// <summary>The grip cost in the rain, heavier in a downpour.</summary>
        internal static float GripFor(float grip) => On ? grip * Mathf.Lerp(1f, GripFactor, Heavy) : grip;

        private void Update()
        {
            bool on = On && FinalAscentPlace.InRun();
            Heavy = Mathf.MoveTowards(Heavy, on ? 1f : 0f, Time.deltaTime / EaseSeconds);
            if (on && FinalAscentWeatherApi.B(Key, "water", true)) Drive();
            else if (_driving)
            {
                _driving = false;
                FinalAscentFlood.Undrive();
            }
        }

        // The water stands under the lowest living climber and rises toward a little above them.
        private static void Drive()
        {
            float low = float.MaxValue;
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Character one in Character.AllCharacters)
            {
                if (one == null || one.isBot || one.data == null || one.data.dead) continue;
                low = Mathf.Min(low, one.Center.y);
                sum += one.Center;
                count++;
            }
            if (count == 0) return;
            if (!_driving) _top = low + Above;
            _driving = FinalAscentFlood.Drive(low - Below, sum / count, _top);
        }
    }
}
