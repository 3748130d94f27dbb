using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

internal static class FinalAscentRoster
{
    /// <summary>
    /// Every roster entry lives in the room under this prefix followed by a player key, so
    /// ForgetRoom and Latch can pick out roster entries by StartsWith alone.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    private const string Key = "FA_R";

    /// <summary>
    /// Null while no tick runs; Begin uses it to avoid starting a second loop.
    /// </summary>
    private static Coroutine _ticker;
    /// <summary>
    /// The run the readings in _noted belong to; a different RunManager instance means a new run.
    /// </summary>
    private static RunManager _notedRun;
    /// <summary>
    /// This client's own roster entry as it was when it was frozen by Latch; while set, it is read instead of the live room.
    /// </summary>
    private static string _latched;
    /// <summary>
    /// Kept apart from _latched because a frozen "no entry" (null) must still block the live read
    /// in TryReadOwn.
    /// </summary>
    private static bool _latchedSet;

    /// <summary>
    /// What was last written per key, so the host publishes only what changed. Cleared per run.
    /// </summary>
    private static readonly Dictionary<string, string> _published = new();

    /// <summary>
    /// The last reading per player key, kept so it can still be written when that person leaves.
    /// </summary>
    private static readonly Dictionary<string, string> _noted = new();
    /// <summary>
    /// Starts the tick, the leave watch and the late ghost once; repeated calls return early.
    /// </summary>
    internal static void Begin()
    {
        if (_ticker != null || Plugin.Instance == null)
        {
            return;
        }
        // Through the plugin object itself: the watch must outlive the state it is started from.
        _ticker = Plugin.Instance.StartCoroutine(Tick());
        // Commits the roster the moment anyone leaves.
        FinalAscentLeaveWatch.Begin();
        FinalAscentLateGhost.Begin();
        Plugin.Log.LogInfo("[FinalAscent] Roster running (one-second tick, only the master writes).");
    }

    private static IEnumerator Tick()
    {
        // One wait object is reused for every beat. Because it runs on real time, a paused or
        // slowed game still ticks.
        var beat = new WaitForSecondsRealtime(0.25f);
        float since = 0f;
        // Runs for the plugin's lifetime, not the room's; each step checks on its own whether there is anything to do.
        while (true)
        {
            yield return beat;
            // Counts by the nominal beat rather than by measured time, so 120 beats make one
            // publish.
            since += 0.25f;
            // A failure in one beat is logged and the loop goes on, so one bad reading cannot stop
            // the roster for good.
            try
            {
                Remember();
                // Readings are taken every beat, but written to the room only every 30 seconds.
                if (since >= 30f)
                {
                    since = 0f;
                    Publish();
                }
            }
            catch (Exception ex)
            {
                Plugin.Detail("[FinalAscent] Roster tick failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Each client remembers positions only for the characters it can see right now.
    /// </summary>
    private static void Remember()
    {
        if (!FinalAscent.Active || !PhotonNetwork.InRoom || FinalAscentBuilder.Building || !FinalAscentPlace.InRun())
        {
            return;
        }
        // A new run must not inherit what the previous one recorded, or people would count as rejoiners who never left.
        if (!ReferenceEquals(RunManager.Instance, _notedRun))
        {
            _notedRun = RunManager.Instance;
            _noted.Clear();
            _published.Clear();
        }

        // Characters without an owner, or at positions the world guard rejects, are skipped, which
        // leaves that player's last good reading in place.
        foreach (Character candidate in PlayerHandler.GetAllPlayerCharacters())
        {
            Player who = candidate != null && candidate.photonView != null ? candidate.photonView.Owner : null;
            if (who == null)
            {
                continue;
            }
            Vector3 at = candidate.Center;
            if (!FinalAscentWorldGuard.Plausible(at))
            {
                continue;
            }
            // Dead and fully passed out both count as unconscious. A missing data object counts as
            // conscious.
            bool unconscious = candidate.data != null && (candidate.data.dead || candidate.data.fullyPassedOut);
            // Invariant culture keeps '.' as the decimal mark so TryReadOwn can parse the entry on
            // any client. Example: 12.34, 5, -7.06, dead, stage 2 gives "12.3|5.0|-7.1|1|2".
            string entry = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:F1}|{1:F1}|{2:F1}|{3}|{4}", at.x, at.y, at.z, unconscious ? 1 : 0, FinalAscentRoom.Stage);
            // The same entry goes under every key of the player, so a reader finds it under
            // whichever key still matches.
            foreach (string key in KeysOf(who))
            {
                _noted[key] = entry;
            }
        }
    }

    /// <summary>
    /// Takes the current readings and publishes them at once.
    /// </summary>
    internal static void Flush()
    {
        try
        {
            // The fresh readings are taken first, so a player who just left is written with their
            // latest known place.
            Remember();
            Publish();
        }
        catch (Exception ex)
        {
            Plugin.Detail("[FinalAscent] Roster flush failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the host writes the roster, and only what changed.
    /// </summary>
    private static void Publish()
    {
        // Non-hosts return here, but their _noted is still filled by Remember, so a client that
        // becomes host can publish straight away.
        if (!FinalAscent.Active || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || FinalAscentBuilder.Building || !FinalAscentPlace.InRun())
        {
            return;
        }
        var updates = new Hashtable();
        foreach (KeyValuePair<string, string> entry in _noted)
        {
            // A key is sent only when it is new or its text differs, which keeps room-property
            // traffic down to what moved.
            if (!_published.TryGetValue(entry.Key, out string written) || written != entry.Value)
            {
                updates[Key + entry.Key] = entry.Value;
                // Marked as written before the send, so a send that fails is not retried until the
                // entry changes again.
                _published[entry.Key] = entry.Value;
            }
        }
        if (updates.Count > 0)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(updates);
            Plugin.Detail($"{Tag} Roster: {updates.Count} entries refreshed.");
        }
    }

    /// <summary>
    /// At the start of a run, removes whatever roster entries the previous one left in the room.
    /// </summary>
    internal static void ForgetRoom()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        Hashtable properties = PhotonNetwork.CurrentRoom.CustomProperties;
        if (properties == null)
        {
            return;
        }
        var remove = new Hashtable();
        foreach (object key in properties.Keys)
        {
            // Setting a custom property to null removes it from the room.
            if (key is string name && name.StartsWith(Key))
            {
                remove[name] = null;
            }
        }
        // Local state is reset even when nothing was in the room, so the new run starts empty on
        // this client too.
        _noted.Clear();
        _published.Clear();
        // A frozen entry from the previous run would otherwise go on shadowing the room.
        Unlatch();
        if (remove.Count > 0)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(remove);
            Plugin.Log.LogInfo($"{Tag} New run: {remove.Count} roster entries of the previous one " +
                "removed from the room - otherwise everyone would count as a rejoiner.");
        }
    }

    /// <summary>
    /// Every key under which one player can be written, in a fixed order so joiners look in the same place. UserId first, the nickname as fallback.
    /// </summary>
    private static IEnumerable<string> KeysOf(Player who)
    {
        if (who == null)
        {
            yield break;
        }
        // This order must match between writer and reader: ReadOwnRaw takes the first key that
        // hits, so UserId wins over the nickname.
        if (!string.IsNullOrEmpty(who.UserId))
        {
            yield return Safe(who.UserId);
        }
        if (!string.IsNullOrEmpty(who.NickName))
        {
            // The prefix keeps a nickname from colliding with some player's UserId.
            yield return "n_" + Safe(who.NickName);
        }
    }

    private static string Safe(string raw)
    {
        // A '|' inside a key is replaced; the entry value itself uses '|' as its field separator.
        return raw.Replace('|', '_');
    }

    /// <summary>
    /// Freezes this client's own roster entry as it stands now, and logs when there is none.
    /// A new run must have cleared the room first (ForgetRoom), or it counts the previous one's readings as its own.
    /// </summary>
    internal static void Latch()
    {
        _latched = ReadOwnRaw();
        // Set even when nothing was found, so later reads return the frozen null rather than a
        // later live entry.
        _latchedSet = true;
        if (_latched == null && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
        {
            string mine = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.UserId : "(keine)";
            var seen = new System.Text.StringBuilder();
            Hashtable properties = PhotonNetwork.CurrentRoom.CustomProperties;
            if (properties != null)
            {
                foreach (object entry in properties.Keys)
                {
                    if (entry is string name && name.StartsWith(Key))
                    {
                        if (seen.Length > 0)
                        {
                            seen.Append(", ");
                        }
                        // Only the key part after the prefix is listed, so the log shows which
                        // players the room holds.
                        seen.Append(name.Substring(Key.Length));
                    }
                }
            }
            string line = "[FinalAscent] ROSTER: no own entry. My key is '" + mine + "', room has: "
                + (seen.Length > 0 ? seen.ToString() : "none") + ". If other keys are listed, the UserId changed on rejoin.";
            // A warning only when the room holds other entries: no entries at all is the normal
            // case for a first join.
            if (seen.Length > 0)
            {
                Plugin.Log.LogWarning(line);
            }
            else
            {
                Plugin.Log.LogInfo(line);
            }
        }

        Plugin.Detail("[FinalAscent] Roster frozen: " + (_latched == null ? "no own entry." : "'" + _latched + "'."));
    }

    internal static void Unlatch()
    {
        _latched = null;
        _latchedSet = false;
    }

    private static string ReadOwnRaw()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null)
        {
            return null;
        }
        Hashtable properties = PhotonNetwork.CurrentRoom.CustomProperties;
        if (properties == null)
        {
            return null;
        }
        foreach (string key in KeysOf(PhotonNetwork.LocalPlayer))
        {
            if (properties.TryGetValue(Key + key, out object raw) && raw is string entry)
            {
                Plugin.Detail("[FinalAscent] Roster entry found under '" + key + "'.");
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// What the room roster says about THIS client: last position, whether it was unconscious, and the stage.
    /// </summary>
    internal static bool TryReadOwn(out Vector3 at, out bool unconscious, out int stage)
    {
        at = Vector3.zero;
        unconscious = false;
        stage = -1;
        // Without a UserId nothing is read, even though KeysOf could still fall back to the
        // nickname.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null
            || string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.UserId))
        {
            return false;
        }
        string entry = _latchedSet ? _latched : ReadOwnRaw();
        if (entry == null)
        {
            return false;
        }
        string[] parts = entry.Split('|');
        // More than five fields is accepted; only the first five are read.
        if (parts.Length < 5)
        {
            return false;
        }
        try
        {
            at = new Vector3(
                float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
            unconscious = parts[3] == "1";
            stage = int.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
