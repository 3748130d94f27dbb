using System;
using UnityEngine;

namespace TrueFinalAscent
{
    // One weather of the book (FinalAscentWeatherBook): its cluster, how long it runs, whether and
    // how it is announced, and the day clock it holds.
    internal sealed class WeatherEntry
    {
        internal string Key;
        internal WeatherCluster Cluster;
        /// <summary>Shortest and longest run in seconds at the Normal level.</summary>
        internal float MinSeconds;
        internal float MaxSeconds;
        /// <summary>Seconds the sky needs to turn before the weather's harm begins; added to its span.</summary>
        internal float Lead;
        /// <summary>The weather's end brings the Mini/Mega phase; the rest waits for it.</summary>
        internal bool WaitsForSize;
        /// <summary>The weather's end brings Cactus Ball mode; the rest waits for it.</summary>
        internal bool WaitsForBalls;
        internal ClockRule Clock;

        // --- the warning ---------------------------------------------------------------
        /// <summary>The weather has a banner before it starts.</summary>
        internal bool Warns;
        /// <summary>The banner's text key.</summary>
        internal string WarnKey;
        internal Color WarnColor = Color.white;
        /// <summary>How long the banner lives; 0 means the banner's own 4 s.</summary>
        internal float WarnSeconds;
        /// <summary>No stinger of the banner's own: only WarnSound plays.</summary>
        internal bool WarnPlain;
        /// <summary>Names of the sounds played with the banner.</summary>
        internal string[] WarnSound;
        /// <summary>A ready-made gradient for the banner, made when it is shown.</summary>
        internal Func<Gradient> WarnRamp;
        /// <summary>Called on the banner's copy once its style has been applied.</summary>
        internal Action<GameObject> WarnDress;

        /// <summary>Runs while the weather is foretold, before it starts.</summary>
        internal Action Prepare;
        /// <summary>Undoes Prepare when the foretold weather is dropped.</summary>
        internal Action Unprepare;
    }
}
