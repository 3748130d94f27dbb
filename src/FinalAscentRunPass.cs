using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The run's pass: the server hands out a pass for the current run id, which later reports carry.
    // A refusal waits RetryLate before asking again. Any other failure waits RetrySoon. A pass is kept
    // for Refresh seconds, and it is fetched once more when a verified login becomes ready.
    internal static class FinalAscentRunPass
    {
        private const string Tag = "[FinalAscent]";
        private const float RetrySoon = 30f;      // wait after a failed or pending ask
        private const float Refresh = 90000f;     // how long a received pass is kept before asking again
        private const float RetryLate = 300f;     // wait after the server refused

        [Serializable] internal sealed class Ask { public string runId = ""; public string modVersion = ""; }
        [Serializable] internal sealed class Reply { public string pass = ""; public string reason; }

        private static volatile string _runId = "";
        private static volatile string _pass = "";
        private static volatile bool _asking;
        private static float _nextTry;
        private static float _passAt;
        private static volatile bool _refused;    // set by the answer, handled in Frame
        private static volatile bool _gotPass;    // set by the answer, handled in Frame
        private static volatile bool _passVerified; // whether the pass was asked for with a ready login
        private static bool _renewed;              // the pass was already asked for again once after login

        // The pass for the given run, or "" if none is held for it.
        internal static string For(string runId)
            => !string.IsNullOrEmpty(runId) && runId == _runId ? _pass : "";

        internal static void Frame()
        {
            if (!FinalAscentScoreboard.Allowed || RunManager.Instance == null || RunManager.Instance.RunId == Guid.Empty) return;
            var id = FinalAscentRunIdKeep.Text;
            // A new run id clears the pass, so a pass is never given out for a run other than the
            // one it was issued for.
            if (id != _runId) { _runId = id; _pass = ""; _nextTry = 0f; _renewed = false; }
            if (_refused) { _refused = false; _nextTry = Time.unscaledTime + RetryLate; }
            if (_gotPass) { _gotPass = false; _passAt = Time.unscaledTime; }
            if (_pass.Length > 0 && !_asking && Time.unscaledTime - _passAt > Refresh) _pass = "";
            // A pass fetched before login is replaced once after a login becomes ready; _renewed
            // keeps this from repeating.
            if (_pass.Length > 0 && !_asking && !_passVerified && FinalAscentAuth.Ready && !_renewed) { _renewed = true; _pass = ""; _nextTry = 0f; }
            if (_pass.Length > 0 || _asking || Time.unscaledTime < _nextTry) return;
            // Asking while a login is in progress would give a pass whose verified state is
            // unclear.
            if (FinalAscentAuth.Busy) return;   // wait until the login has settled
            _asking = true;
            // Set before posting, so with no answer the next ask is still RetrySoon (30 s) away.
            _nextTry = Time.unscaledTime + RetrySoon;
            // Captured before the post, so the pass is marked by the login state it was asked
            // with.
            var verified = FinalAscentAuth.Ready;
            FinalAscentScoreboard.Post<Reply>("/v1/run/pass", new Ask { runId = id, modVersion = "3.0.4" }, (reply, error) =>
                {
                    // An answer for an earlier run id is discarded, so it cannot overwrite the
                    // current run's pass.
                    if (reply != null && !string.IsNullOrEmpty(reply.pass)) { if (id == _runId) { _pass = reply.pass; _passVerified = verified; _gotPass = true; } }
                    else
                    {
                        // A reply that came back without a pass counts as a refusal; no reply at
                        // all is an ordinary failure.
                        _refused = reply != null;
                        Plugin.Log.LogInfo($"{Tag} Run pass: none ({error ?? reply?.reason}).");
                    }
                    _asking = false;
                }, false);
        }
    }
}
