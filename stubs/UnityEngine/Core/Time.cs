// Stand-in of UnityEngine.Time (UnityEngine), written from the mod's callers in src/. The stand-in's frame loop (StandIn.Host) advances it.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double realtimeOffset;
        private static double lastFrameRealtime;

        internal static double timeValue;
        internal static double unscaledTimeValue;
        internal static double fixedTimeValue;
        internal static double fixedUnscaledTimeValue;
        internal static float deltaTimeValue;
        internal static float unscaledDeltaTimeValue;
        internal static float smoothDeltaTimeValue;
        internal static int frameCountValue;

        public static float time => (float)timeValue;
        public static double timeAsDouble => timeValue;
        public static float unscaledTime => (float)unscaledTimeValue;
        public static double unscaledTimeAsDouble => unscaledTimeValue;
        public static float timeSinceLevelLoad => (float)(timeValue - levelLoadTime);
        public static double timeSinceLevelLoadAsDouble => timeValue - levelLoadTime;
        internal static double levelLoadTime;
        public static float fixedTime => (float)fixedTimeValue;
        public static double fixedTimeAsDouble => fixedTimeValue;
        public static float fixedUnscaledTime => (float)fixedUnscaledTimeValue;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : deltaTimeValue;
        public static float unscaledDeltaTime => unscaledDeltaTimeValue;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float smoothDeltaTime => smoothDeltaTimeValue;
        public static int frameCount => frameCountValue;
        public static int renderedFrameCount => frameCountValue;
        /// <summary>
        /// Any value is accepted here, whereas Unity logs an error for a timeScale outside 0 to
        /// 100.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float maximumParticleDeltaTime { get; set; } = 0.03f;
        /// <summary>
        /// This value and captureFramerate are only stored, and AdvanceFrame ignores both. Unity
        /// advances each frame by the capture step when one is set.
        /// </summary>
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate { get; set; }
        public static bool inFixedTimeStep => inFixedStep;
        internal static bool inFixedStep;

        /// <summary>Real seconds since start-up; never less than the frames the stand-in ran.</summary>
        public static float realtimeSinceStartup => (float)RealtimeNow();
        public static double realtimeSinceStartupAsDouble => RealtimeNow();

        internal static double RealtimeNow() => Clock.Elapsed.TotalSeconds + realtimeOffset;

        /// <summary>Advances the clocks by one frame of the given unscaled length.</summary>
        internal static void AdvanceFrame(float unscaledDelta)
        {
            double now = RealtimeNow();
            double elapsed = now - lastFrameRealtime;
            if (elapsed < unscaledDelta)
            {
                realtimeOffset += unscaledDelta - elapsed;
            }
            lastFrameRealtime = RealtimeNow();
            frameCountValue++;
            unscaledDeltaTimeValue = unscaledDelta;
            float scaledDelta = System.Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            deltaTimeValue = scaledDelta;
            smoothDeltaTimeValue = smoothDeltaTimeValue == 0f ? scaledDelta : smoothDeltaTimeValue * 0.8f + scaledDelta * 0.2f;
            unscaledTimeValue += unscaledDelta;
            timeValue += scaledDelta;
        }

    }
}
