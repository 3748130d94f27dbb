using System;
using Unity.Mathematics;
using UnityEngine;

namespace TrueFinalAscent
{
    // The mod's own CPU light bake, as the rest of the mod sees it: starts a bake of the whole
    // volume or of one region (FinalAscentLightBakeRunner does the work), and keeps the state the
    // loading screen and the builder wait on - busy, how far, at what spacing, and whether this
    // machine ever ran one.
    internal static class FinalAscentLightBake
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>The finest spacing the own bake starts from, in metres.</summary>
        internal const float BaseSpacing = 8f;

        private static FinalAscentLightBakeRunner _runner;
        private static float _from, _to = 1f;

        /// <summary>The spacing of the own bake's rays; the runner coarsens it when memory is short.</summary>
        internal static float Spacing = BaseSpacing;
        /// <summary>Held by a run of region bakes, so the gaps between regions still count as busy.</summary>
        internal static bool Held;
        /// <summary>How far the bake is, 0 to 1.</summary>
        internal static float Fraction;
        /// <summary>This machine ran the own bake (this session, since the last reset).</summary>
        internal static bool Ran { get; private set; }

        /// <summary>A bake runs (or a run of region bakes holds).</summary>
        internal static bool Busy => _runner != null || Held;

        /// <summary>The map was coarsened for lack of memory.</summary>
        internal static bool Scarce => Spacing > BaseSpacing;

        /// <summary>Bakes the whole volume; done hears whether it worked.</summary>
        internal static void Run(LightVolume volume, Action<bool> done)
        {
            FinalAscentLightBakeRunner runner = Start(0f, 1f);
            runner.Begin(volume, ok =>
            {
                Finished(runner, ok);
                done?.Invoke(ok);
            });
        }

        /// <summary>Bakes one region; deliver gets its raw light map, or null. from and to are the
        /// part of the whole bake's progress this region covers.</summary>
        internal static void RunRegion(LightVolume volume, Vector3 origin, int3 res, float spacing, float from, float to, Action<byte[]> deliver)
        {
            FinalAscentLightBakeRunner runner = Start(from, to);
            runner.BeginRegion(volume, origin, res, spacing, data =>
            {
                Finished(runner, data != null);
                deliver?.Invoke(data);
            });
        }

        /// <summary>The runner's progress within its own bake, 0 to 1.</summary>
        internal static void Report(float share)
        {
            Fraction = Mathf.Lerp(_from, _to, Mathf.Clamp01(share));
        }

        /// <summary>A new map: no bake runs, nothing was run.</summary>
        internal static void Reset()
        {
            if (_runner != null) UnityEngine.Object.Destroy(_runner.gameObject);
            _runner = null;
            Held = false;
            Fraction = 0f;
            Ran = false;
            Spacing = BaseSpacing;
        }

        private static FinalAscentLightBakeRunner Start(float from, float to)
        {
            if (_runner != null)
                Plugin.Log.LogWarning(Tag + " Light bake (own): a bake was still running - it is left to finish.");
            _from = from;
            _to = to;
            Fraction = from;
            Ran = true;
            var host = new GameObject("FA_LightBake");
            UnityEngine.Object.DontDestroyOnLoad(host);
            _runner = host.AddComponent<FinalAscentLightBakeRunner>();
            return _runner;
        }

        private static void Finished(FinalAscentLightBakeRunner runner, bool ok)
        {
            if (_runner == runner) _runner = null;
            Fraction = ok ? _to : _from;
        }
    }
}
