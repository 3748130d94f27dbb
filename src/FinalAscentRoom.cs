/*
 * Keeps the Final Ascent run state in Photon room custom properties: an active flag, seed,
 * variants text and the highest stage reached. The host writes them with Publish, PublishStage and
 * ClearRoom, and other clients take them over with Adopt, which also marks a late join. Commanded
 * records the name of a room where a normal level was started. While still in that room, Stale
 * makes SaysActive, Adopt and Describe treat a remaining active flag as leftover. Stage reads -1
 * when the value is absent or not an int.
 */
using Photon.Pun;
using Photon.Realtime;

namespace TrueFinalAscent;

/// Room custom properties carry the run choices per
/// PUN instance. Non-TFA clients ignore "FA*" keys
#nullable enable
internal static class FinalAscentRoom
{
    /// <summary>
    /// Every key of this state starts with this prefix, including the kick key, so ClearRoom's
    /// prefix match removes all of them.
    /// </summary>
    private const string KeyActive = "FA";
    private const string KeySeed = "FAs";
    private const string KeyVariants = "FAv";
    private const string KeyStage = "FAe";

    /// This client joined while Final Ascent was already rolling
    internal static bool JoinedLate { get; private set; }
    /// <summary>
    /// Resets the late-join flag and the leftover marker together.
    /// </summary>
    internal static void ForgetLocal() { JoinedLate = false; _normalIn = null; }

    /// Normal starts write cleared properties into the
    /// reused PUN room; a complete Final Ascent read after such a clear is
    /// leftover, not an answer
    private static string? _normalIn;

    /// A chosen normal level left this room for play: every Final
    /// Ascent leftover in it is dead
    internal static void Commanded(bool finalAscent)
        => _normalIn = !finalAscent && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.Name : null;

    /// <summary>
    /// Stays true only while the client is still in the room with the remembered name.
    /// </summary>
    private static bool Stale
        => _normalIn != null && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.Name == _normalIn;

    internal static void ClearRoom(string why)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
            || !PhotonNetwork.IsMasterClient
            || PhotonNetwork.CurrentRoom.CustomProperties == null) return;
        var clear = new ExitGames.Client.Photon.Hashtable();
        foreach (var key in PhotonNetwork.CurrentRoom.CustomProperties.Keys)
            if (key is string s && !string.IsNullOrEmpty(s) && s.StartsWith(KeyActive)) clear[s] = null;
        // When no key matched, no property update is sent.
        if (clear.Count == 0) return;
        PhotonNetwork.CurrentRoom.SetCustomProperties(clear);
        Plugin.Log.LogInfo("[FinalAscent] Room cleared: " + clear.Count
            + " properties of the Final Ascent removed (" + why + ").");
    }

    /// Host, before the load command - everyone reads it
    /// at StartLoadScene
    internal static void Publish(int seed, string variants)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] No room - seed cannot be stored."
                + " Late joiners would build a different mountain.");
            return;
        }
        // Runs on every client that calls Publish, before the host-only clearing.
        FinalAscentDelivery.ForgetRoomPackage(seed);
        // Only the master wipes the previous run: the stage goes to -1, and the listed keys plus
        // every "FAtomb", "FAdc" and "FAlg" prefixed key are set to null.
        if (PhotonNetwork.IsMasterClient)
        {
            FinalAscentRoster.ForgetRoom();
            // A stage of -1 matches Stage's default for a missing value, so the first PublishStage
            // of the new run is always stored.
            var clear = new ExitGames.Client.Photon.Hashtable { { KeyStage, -1 }, { "FAtomb", null }, { "FAasc", null }, { FinalAscentChainGate.KickKey, null }, { "FAng", null }, { "FAxq", null } };
            foreach (var key in PhotonNetwork.CurrentRoom.CustomProperties.Keys)
                if (key is string s && s.StartsWith("FAtomb")) clear[s] = null;
            foreach (var key in PhotonNetwork.CurrentRoom.CustomProperties.Keys)
                if (key is string s && (s.StartsWith("FAdc") || s.StartsWith("FAlg"))
                    && !clear.ContainsKey(s)) clear[s] = null;
            PhotonNetwork.CurrentRoom.SetCustomProperties(clear);
            Plugin.Log.LogInfo("[FinalAscent] New run: stage and tomb gate of the previous one removed from the room.");
        }
        // Written after the clear. A null variants argument is stored as an empty string.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
        {
            { KeyActive, true }, { KeySeed, seed }, { KeyVariants, variants ?? string.Empty }
        });
        Plugin.Log.LogInfo("[FinalAscent] Stored in room: seed " + seed + ", variants "
            + (string.IsNullOrEmpty(variants) ? "random." : "'" + variants + "'."));
    }

    /// The furthest stage the room knows - stages only
    /// go upward
    internal static void PublishStage(int key, bool split = true)
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        // The known stage is read once, before any write, so both checks below compare against the
        // same value.
        var known = Stage;
        // The daily split also fires when key equals the known stage. Its failures are logged and
        // do not stop the room update.
        if (split && key >= known)
        {
            try
            {
                // Daily map: split the time and record the stage on this client
                FinalAscentDailyRun.StageReached(key);
                FinalAscentDailyRun.OwnStage(key, true);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Daily map: stage " + key + " not recorded (" + e.Message + ").");
            }
        }
        // Only a higher stage is stored. For example, with the room at 3, keys 2 and 3 are refused
        // and key 4 is written.
        if (key <= known)
        {
            Plugin.Detail("[FinalAscent] Stage " + key + " not stored - the room already holds "
                + known + ", and stages only go upward.");
            return;
        }
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
        {
            { KeyStage, key }
        });
        Plugin.Log.LogInfo("[FinalAscent] Stage " + key + " stored in room (was " + known + ").");
    }

    internal static int Stage
    {
        get
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return -1;
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            return props != null && props.TryGetValue(KeyStage, out var v) && v is int i ? i : -1;
        }
    }

    /// Room value, leftover excluded
    internal static bool SaysActive
    {
        get
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return false;
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            // Only a boolean true counts; any other value or type reads as inactive.
            return !Stale && props != null && props.TryGetValue(KeyActive, out var v) && v is true;
        }
    }

    internal static string Describe()
    {
        var properties = PhotonNetwork.CurrentRoom?.CustomProperties;
        string Show(string key)
        {
            // Tells "absent" apart from a stored null, and adds the value's type name to show
            // mismatched types.
            if (properties == null || !properties.TryGetValue(key, out var value)) return "absent";
            return value == null ? "null" : value + " (" + value.GetType().Name + ")";
        }
        return KeyActive + "=" + Show(KeyActive) + ", " + KeySeed + "=" + Show(KeySeed)
            + ", leftover " + Stale;
    }

    /// Not the host: follow whatever the room says
    internal static void Adopt()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        var props = PhotonNetwork.CurrentRoom.CustomProperties;
        // Without an active flag set to true, local state is left unchanged.
        if (props == null || !props.TryGetValue(KeyActive, out var active) || active is not true) return;
        if (Stale)
        {
            // Chosen normal level
            Plugin.Log.LogInfo("[FinalAscent] Room still reports Final Ascent but the load command was normal - leftover from the last run, ignored.");
            return;
        }
        // Decides whether this is a late join: the run was not active here before the room
        // switched it on.
        var already = FinalAscent.Active;
        FinalAscent.Active = true;
        FinalAscentTerrainRandomiser.StepAside();
        if (!already)
        {
            // Late joiner: the load command came before this client
            // opened the room - seed and variants are right here
            if (props.TryGetValue(KeySeed, out var v) && v is int seed) FinalAscent.Seed = seed;
            if (props.TryGetValue(KeyVariants, out var varObj) && varObj is string variants)
            {
                FinalAscentSetup.Adopt(variants);
                FinalAscentChain.Unlatch();
            }
        }
        else if (props.TryGetValue(KeySeed, out var sv) && sv is int roomSeed && roomSeed != FinalAscent.Seed)
        {
            // The run already started here with another seed: ours
            // stays, the room property catches up
            Plugin.Log.LogInfo("[FinalAscent] Room still has seed " + roomSeed + ", here "
                + FinalAscent.Seed + " is running - ours wins. (The room property "
                + "catches up shortly.)");
        }
        if (!already)
        {
            JoinedLate = true;
            Plugin.Log.LogInfo("[FinalAscent] Adopted from room: Final Ascent with seed " + FinalAscent.Seed
                + ". (Late joiner - the start command came before we joined.)");
        }
    }
}
