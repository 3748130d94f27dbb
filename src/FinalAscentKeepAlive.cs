/*
 * Keeps a Photon connection alive across a long rebuild. Begin chooses a ConnectionHandler, saves
 * and raises its background keep-alive budget and the peer's disconnect timeout, records the
 * handler's ack count, and starts two stopwatches. During the build, Doing labels the current
 * step, Tick sends acks once 200 ms have passed and tracks the longest gap with its label, and
 * Flush sends acks at once. End reports, restores the saved values and clears state. Begin must
 * come first, because Tick and End do nothing until it has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Keeps the Photon connection alive during the rebuild: raises the fallback thread's
/// budget and the disconnect threshold, sends heartbeats and reports the gaps.
/// </summary>
internal static class FinalAscentKeepAlive
{
    private const string Tag = "[FinalAscent]";
    private const double IntervalMs = 200d;
    /// <summary>
    /// 1,800,000 ms is 30 minutes, the smallest budget ever given.
    /// </summary>
    private const int BaseBudgetMs = 1800000;
    private const int TimeoutDuringBuildMs = 30000;
    private static Stopwatch _total;
    private static Stopwatch _since;
    private static int _beats;
    private static double _longestGap;
    private static string _longestAt = "-";
    private static string _where = "-";
    /// <summary>
    /// -1 marks a value that was not recorded; End checks these before comparing or restoring.
    /// </summary>
    private static int _photonAcksAtStart = -1;
    private static int _budgetWas = -1;
    private static int _timeoutWas = -1;
    private static int _budget = BaseBudgetMs;
    /// <summary>
    /// The chain list for which _budget was last computed; it is compared by reference.
    /// </summary>
    private static List<ChainBlock> _budgetRun;

    /// <summary>
    /// A PhotonHandler wins at once. Otherwise any subclass replaces a plain ConnectionHandler, so
    /// the last subclass found is used, or else the first non-null handler.
    /// </summary>
    private static ConnectionHandler Handler()
    {
        var handlers = UnityEngine.Object.FindObjectsByType<ConnectionHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (handlers == null || handlers.Length == 0)
        {
            return null;
        }
        ConnectionHandler chosen = null;
        foreach (var handler in handlers)
        {
            if (handler == null)
            {
                continue;
            }
            if (handler is PhotonHandler)
            {
                chosen = handler;
                break;
            }
            if (chosen == null || handler.GetType() != typeof(ConnectionHandler))
            {
                chosen = handler;
            }
        }
        if (handlers.Length > 1)
        {
            foreach (var handler in handlers)
            {
                if (handler != null)
                {
                    Plugin.Log.LogInfo("[FinalAscent]   ConnectionHandler '" + handler.GetType().Name + "' on " +
                        $"'{handler.gameObject.name}': running={handler.FallbackThreadRunning}, " +
                        $"acks {handler.CountSendAcksOnly}.");
                }
            }
        }
        return chosen;
    }

    internal static int BudgetDuringBuildMs => Budget();

    /// <summary>
    /// Recomputed only when the chain list object changes: 1.9 times the estimated build seconds,
    /// but never below the floor. An estimate of 1,200 s gives 2,280,000 ms, and 600 s gives
    /// 1,140,000, which rises to 1,800,000. Any exception falls back to the floor.
    /// </summary>
    private static int Budget()
    {
        List<ChainBlock> run = FinalAscentChain.Active ? FinalAscentChain.Run : null;
        if (run == null)
        {
            return BaseBudgetMs;
        }
        if (!ReferenceEquals(run, _budgetRun))
        {
            _budgetRun = run;
            try
            {
                float seconds = FinalAscentChain.BuildSecondsOf(FinalAscentChain.CostOf(run));
                _budget = Mathf.Max(BaseBudgetMs, Mathf.RoundToInt(1.9f * seconds * 1000f));
            }
            catch (Exception)
            {
                _budget = BaseBudgetMs;
            }
        }
        return _budget;
    }

    internal static void Begin()
    {
        var handler = Handler();
        if (handler != null)
        {
            // The old budget is saved so that End can put it back.
            _budgetWas = handler.KeepAliveInBackground;
            handler.KeepAliveInBackground = BudgetDuringBuildMs;
            Plugin.Log.LogInfo("[FinalAscent] Photon's fallback thread gets, for the build, " +
                $"{BudgetDuringBuildMs / 1000}s of budget instead of {_budgetWas / 1000}s.");
        }
        try
        {
            if (PhotonNetwork.NetworkingClient?.LoadBalancingPeer != null)
            {
                _timeoutWas = PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout;
                PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout = TimeoutDuringBuildMs;
                Plugin.Log.LogInfo("[FinalAscent] Client disconnect threshold raised for the build to " +
                    $"{TimeoutDuringBuildMs / 1000}s (was {_timeoutWas / 1000}s).");
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("[FinalAscent] Disconnect threshold cannot be raised: " + exception.Message);
        }
        if (handler != null)
        {
            // This baseline lets End count how many acks the handler's own thread sent during the
            // build.
            _photonAcksAtStart = handler.CountSendAcksOnly;
            Plugin.Log.LogInfo("[FinalAscent] Photon's own thread (" + handler.GetType().Name + " on " +
                $"'{handler.gameObject.name}'): running={handler.FallbackThreadRunning}, " +
                $"budget {handler.KeepAliveInBackground / 1000}s, " +
                $"disconnects afterwards={handler.DisconnectAfterKeepAlive}, " +
                $"so far {_photonAcksAtStart} own acks, " +
                $"connected={PhotonNetwork.IsConnected}, " +
                $"state={PhotonNetwork.NetworkClientState}.");
        }
        else
        {
            _photonAcksAtStart = -1;
            Plugin.Log.LogInfo("[FinalAscent] No ConnectionHandler - probably solo play.");
        }
        // Both stopwatches and the counters restart, so the report covers only this build.
        _total = Stopwatch.StartNew();
        _since = Stopwatch.StartNew();
        _beats = 0;
        _longestGap = 0d;
        _longestAt = "-";
        _where = "Anfang";
    }

    internal static void Doing(string what)
    {
        _where = what;
    }

    /// <summary>
    /// Restarts the gap timer even when disconnected, and any failure is ignored without a log
    /// line.
    /// </summary>
    internal static void Flush()
    {
        if (_since != null)
        {
            _since.Restart();
        }
        if (!PhotonNetwork.IsConnected || PhotonNetwork.NetworkingClient == null)
        {
            return;
        }
        try
        {
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.SendAcksOnly();
            _beats++;
        }
        catch
        {
        }
    }

    internal static void Tick()
    {
        if (_since == null)
        {
            return;
        }
        // The gap is measured before the 200 ms check, so short gaps can also become the longest;
        // the label is whatever Doing set most recently.
        double gap = _since.Elapsed.TotalMilliseconds;
        if (gap > _longestGap)
        {
            _longestGap = gap;
            _longestAt = _where;
        }
        if (gap < IntervalMs)
        {
            return;
        }
        _since.Restart();
        if (!PhotonNetwork.IsConnected || PhotonNetwork.NetworkingClient == null)
        {
            return;
        }
        try
        {
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.SendAcksOnly();
            _beats++;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("[FinalAscent] Heartbeat to Photon failed: " + exception.Message);
            // A failed heartbeat stops all later Ticks until the next Begin; End still reports,
            // because _total is kept.
            _since = null;
        }
    }

    internal static void End()
    {
        if (_total == null)
        {
            return;
        }
        // A last Tick records the gap since the previous heartbeat.
        Tick();
        Plugin.Log.LogInfo($"{Tag} Connection held during the rebuild: {_beats} heartbeats in " +
            $"{_total.Elapsed.TotalSeconds:F1}s, largest gap {_longestGap / 1000d:F1}s " +
            "(at '" + _longestAt + "').");
        var handler = Handler();
        if (handler != null && _photonAcksAtStart >= 0)
        {
            int own = handler.CountSendAcksOnly - _photonAcksAtStart;
            Plugin.Log.LogInfo($"{Tag} Meanwhile, Photon's own thread sent acks {own} times on its " +
                $"own (budget {handler.KeepAliveInBackground / 1000}s, " +
                $"build {_total.Elapsed.TotalSeconds:F0}s).");
            if (own == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Photon's thread sent NOTHING - then everything hangs on our heartbeat, and every gap is real silence.");
            }
            else if (_total.Elapsed.TotalSeconds > handler.KeepAliveInBackground / 1000d)
            {
                Plugin.Log.LogWarning("[FinalAscent] The build takes longer than Photon's budget of " +
                    $"{handler.KeepAliveInBackground / 1000}s. From then on its " +
                    "thread is silent, and only our heartbeat holds the connection.");
            }
        }
        if (_longestGap > 5000d)
        {
            Plugin.Log.LogWarning("[FinalAscent] This gap is too large - if Photon's thread had already given up by then, it was real silence. Needs fixing at '" + _longestAt + "'.");
        }
        // Only a positive saved budget is restored.
        if (handler != null && _budgetWas > 0)
        {
            handler.KeepAliveInBackground = _budgetWas;
            _budgetWas = -1;
        }
        try
        {
            if (_timeoutWas > 0 && PhotonNetwork.NetworkingClient?.LoadBalancingPeer != null)
            {
                PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout = _timeoutWas;
            }
        }
        catch
        {
        }
        // Clearing _total makes any second End return at once.
        _timeoutWas = -1;
        _total = null;
        _since = null;
        _photonAcksAtStart = -1;
    }
}
