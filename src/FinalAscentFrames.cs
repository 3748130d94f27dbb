using System.Collections;
using UnityEngine;

namespace TrueFinalAscent
{
    // The frame budget for the chain's heavy work: every 128 pieces the
    // build is due for a break, so a single frame never carries too much.
    // The global random stream is kept apart around the break: the chain's
    // own random state is saved while others run, and the other state is
    // restored while the chain continues, so numbers drawn elsewhere in
    // between never reshape the build.
    internal static class FinalAscentFrames
    {
        private const int PiecesPerFrame = 128;

        private static float _last;
        private static int _pieces;
        private static Random.State _ours;
        private static Random.State _theirs;
        private static bool _split;

        internal static void Piece()
        {
            _pieces++;
        }
        internal static bool Due
        {
            // Due does not reset the count; only Mark does.
            get { return _pieces >= PiecesPerFrame; }
        }
        internal static void Mark()
        {
            _last = Time.realtimeSinceStartup;
            _pieces = 0;
        }

        /// <summary>
        /// Before the first Resume after Split, other code keeps the current state, because there
        /// is no saved state to restore yet.
        /// </summary>
        internal static void Hold()
        {
            _ours = Random.state;
            if (_split)
                Random.state = _theirs;
            FinalAscentBuildProbe.Tick();
        }

        internal static void Resume()
        {
            // Whatever other code drew during the break is saved and brought back at the next
            // Hold.
            _theirs = Random.state;
            _split = true;
            Random.state = _ours;
        }

        /// <summary>
        /// Called at the start of a build so that both saved states begin from the same point.
        /// </summary>
        internal static void Split()
        {
            _split = false;
            _ours = Random.state;
            _theirs = Random.state;
        }

        // Forwards inner's yields, stopping when the build aborts, and
        // disposes inner at the end.
        internal static IEnumerable Through(IEnumerator inner)
        {
            if (inner == null) yield break;
            try
            {
                // Aborted is checked before MoveNext, so an abort never advances inner again.
                while (!FinalAscentBuilder.Aborted && inner.MoveNext())
                    yield return inner.Current;
            }
            finally
            {
                (inner as System.IDisposable)?.Dispose();
            }
        }
    }
}
