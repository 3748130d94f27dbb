using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Every status hit that lands on the local, awake climber is handed to the weather harm watch.
/// </summary>
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
internal static class FinalAscentHarmWatch
{
    private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, bool __result)
    {
        // Only hits that actually took effect and raised a status count. Once the climber is dead
        // or knocked out, further hits are ignored, so harm is only noted while awake.
        if (!__result || amount <= 0f || __instance.character == null || !__instance.character.IsLocal
            || __instance.character.data == null || __instance.character.data.dead
            || __instance.character.data.passedOut) return;
        FinalAscentWeatherHarm.Note(statusType, amount);
    }
}

/// <summary>
/// The weather report: how many runs begin in each weather, and the knockouts, deaths and seconds each
/// weather is blamed for. The master client writes the counts into room properties so every machine reads the same numbers.
/// </summary>
internal static class FinalAscentWeatherTally
{
    /// <summary>
    /// The room property: "wind=4;cold=2;poison=2;haze=1" (runs started).
    /// </summary>
    internal const string RoomKey = "APOB";
    internal const string ShroomKey = "shroomrain";
    /// <summary>One per supply drop.</summary>
    internal const string SupplyDropped = "drop";
    /// <summary>One per supply crate opened.</summary>
    internal const string SupplyOpened = "open";
    /// <summary>How many running weather seconds are collected before they are written to the room.</summary>
    private const int PushSeconds = 10;
    private static int _pending;
    /// <summary>How long a weather that just ended is still blamed for a knockout or a death.</summary>
    private const float Linger = 15f;
    /// <summary>The blame word for a faint that the weather API claims for itself.</summary>
    private const string Claimed = "-";

    /// <summary>
    /// The room property names come from RoomKey plus a one-letter suffix, so no two counters share
    /// a property.
    /// </summary>
    private static readonly Counter Starts = new Counter(RoomKey);
    /// <summary>The knockouts each weather is blamed for.</summary>
    private static readonly Counter Faints = new Counter(RoomKey + "F");
    /// <summary>The deaths each weather is blamed for.</summary>
    private static readonly Counter Deaths = new Counter(RoomKey + "D");
    /// <summary>The seconds each weather was running.</summary>
    private static readonly Counter Spans = new Counter(RoomKey + "T");

    /// <summary>Counts one run started in the given weather.</summary>
    internal static void Count(string key)
    {
        Starts.Add(key);
    }

    /// <summary>Adds made-up starts, faints, deaths and seconds for a weather.</summary>
    internal static void Fake(string key, int starts, int faints, int deaths, int seconds)
    {
        Starts.Add(key, starts);
        Faints.Add(key, faints);
        Deaths.Add(key, deaths);
        Spans.Add(key, seconds);
    }

    /// <summary>Forgets every count and every pending blame.</summary>
    internal static void Clear()
    {
        Starts.Clear();
        Faints.Clear();
        Deaths.Clear();
        Spans.Clear();
        Lethal.Clear();
        LethalSeen.Clear();
        Supply.Clear();
        FinalAscentWeatherHarm.Clear();
        FinalAscentWeatherHarm.Forget();
        // The pending seconds are dropped here, not flushed, so a cleared report starts from zero
        // seconds.
        _running = "";
        _pending = 0;
        FaintCause.Clear();
        _left = "";
    }

    /// <summary>The weather-start counts.</summary>
    internal static System.Collections.Generic.Dictionary<string, int> Read()
    {
        return Starts.Read();
    }

    /// <summary>The weather-faint counts.</summary>
    internal static System.Collections.Generic.Dictionary<string, int> ReadFaints()
    {
        return Faints.Read();
    }

    /// <summary>The deaths counted once per weather start, for consenting players only.</summary>
    internal static System.Collections.Generic.Dictionary<string, int> ReadLethal()
    {
        return Lethal.Read();
    }

    /// <summary>The weather-death counts.</summary>
    internal static System.Collections.Generic.Dictionary<string, int> ReadDeaths()
    {
        return Deaths.Read();
    }

    /// <summary>Counts one supply crate event (<see cref="SupplyDropped"/> or <see cref="SupplyOpened"/>).</summary>
    internal static void Crate(string what)
    {
        Supply.Add(what);
    }

    internal static int ReadCrates(string what)
    {
        int n;
        Supply.Read().TryGetValue(what, out n);
        return n;
    }

    /// <summary>
    /// The stored seconds plus what the running weather has collected but not yet written.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, int> ReadSpans()
    {
        System.Collections.Generic.Dictionary<string, int> d = Spans.Read();
        // Read returns a fresh dictionary, so adding the unwritten seconds here never touches the
        // stored counts. Example: 40 stored wind seconds plus 3 pending gives 43.
        if (_pending > 0 && _running.Length > 0)
        {
            int have;
            d.TryGetValue(_running, out have);
            d[_running] = have + _pending;
        }
        return d;
    }

    /// <summary>
    /// One second of wall-clock: attributes the second to whatever weather is running now, and writes
    /// the collected seconds on a change of weather or every <see cref="PushSeconds"/> seconds.
    /// </summary>
    internal static void Tick()
    {
        // Harm bookkeeping runs on every machine. Only the span counting below is limited to the
        // master client.
        FinalAscentWeatherHarm.Tick();
        FinalAscentWeatherHarm.Keep();
        // Only the master client writes the counts.
        if (Photon.Pun.PhotonNetwork.InRoom && !Photon.Pun.PhotonNetwork.IsMasterClient) return;
        // A calm period counts as no weather, even while a weather is still applied.
        string stretch = FinalAscentWeatherCalm.Now ? "" : (FinalAscentWeather.Applied ?? "");
        // The sun only takes the second when no other weather is running and rest is not paused.
        if (stretch.Length == 0 && FinalAscentMesaSun.Burning && !FinalAscentRestPause.Paused) stretch = "sun";
        if (stretch != _running)
        {
            // The collected seconds are flushed before the running key changes, so they go to the
            // weather that earned them and not to the new one.
            Flush();
            _running = stretch;
        }
        if (stretch.Length == 0) return;
        _pending++;
        // With PushSeconds at 10, a weather that runs 25 seconds writes 10, then 10, and then 5
        // when it ends.
        if (_pending >= PushSeconds) Flush();
    }

    private static void Flush()
    {
        // Seconds collected while nothing was running are never written.
        if (_pending > 0 && _running.Length > 0) Spans.Add(_running, _pending);
        _pending = 0;
    }

    /// <summary>A weather has just ended: it is still blamed for a short while.</summary>
    internal static void Left(string key)
    {
        _left = key ?? "";
        _leftAt = UnityEngine.Time.time;
    }

    /// <summary>A climber was knocked out: the blame is kept for the death that may follow.</summary>
    internal static void Fainted(Character who)
    {
        if (!Valid(who)) return;
        // When the weather API claims faints, the "-" marker is stored so the death that follows
        // is skipped as well.
        string blame = FinalAscentWeatherApi.ClaimsFaint ? Claimed : Culprit();
        // The blame is stored even when empty. Died treats an empty blame as missing and works out
        // a fresh culprit.
        FaintCause[who.photonView.ViewID] = blame;
        if (blame == Claimed) return;
        // The harm deed is noted for the local climber on every machine. Only the counts below are
        // limited to the master client.
        if (who.IsLocal && blame.Length > 0)
            FinalAscentWeatherHarm.Deed(blame, 225, 1f);
        if (!Counting(who)) return;
        if (blame.Length > 0)
        {
            Faints.Add(blame);
            Plugin.Log.LogInfo("[FinalAscent] Weather report: '" + who.name + "' knocked out by '" + blame + "'.");
        }
    }

    /// <summary>A climber died: a death from a faint keeps the faint's blame.</summary>
    internal static void Died(Character who, bool fromFaint)
    {
        if (!Valid(who)) return;
        int id = who.photonView.ViewID;
        string blame;
        // A death that did not follow a faint, or followed one with no stored blame, is blamed on
        // whatever weather is to blame now.
        if (!fromFaint || !FaintCause.TryGetValue(id, out blame) || blame.Length == 0)
            blame = FinalAscentWeatherApi.ClaimsFaint ? Claimed : Culprit();
        // The stored faint blame is removed on every death, so it never carries over to a later
        // knockout.
        FaintCause.Remove(id);
        if (blame == Claimed) return;
        if (who.IsLocal && blame.Length > 0)
            FinalAscentWeatherHarm.Deed(blame, 226, 1f);
        if (!Counting(who)) return;
        if (blame.Length > 0)
        {
            Deaths.Add(blame);
            int starts;
            // The number of starts so far tags which run of this weather the death belongs to.
            Read().TryGetValue(blame, out starts);
            Photon.Realtime.Player owner = who.photonView != null ? who.photonView.Owner : null;
            // One lethal count per weather start, and only for players who consent.
            if (owner != null && FinalAscentDailyRun.Consents(owner) && LethalSeen.Add(blame + "#" + starts))
                Lethal.Add(blame);
            Plugin.Log.LogInfo("[FinalAscent] Weather report: '" + who.name + "' died from '" + blame + "'.");
        }
    }

    private static bool Valid(Character who)
    {
        // Bots, zombies, and climbers outside an active run are never counted or blamed.
        return who != null && who.data != null && !who.isBot && !who.isZombie && who.photonView != null
            && FinalAscentApocalypse.Active && FinalAscentPlace.InRun();
    }

    private static bool Counting(Character who)
    {
        return Valid(who) && (!Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient);
    }

    /// <summary>Whether shroom rain is running, has just ended, or is wanted without its phase.</summary>
    internal static bool ShroomTime()
    {
        // Shroom rain that is wanted but has no phase of its own counts as running.
        return FinalAscentWeather.Applied == ShroomKey || Lingering() == ShroomKey
            || FinalAscentSize.Wanted != 0 && FinalAscentSize.Special == 0 && !FinalAscentWeatherApi.PhaseIsApi(ShroomKey);
    }

    /// <summary>The weather that ended within the last <see cref="Linger"/> seconds, or "".</summary>
    internal static string Lingering()
    {
        // _leftAt starts at -100, so nothing lingers before the first weather ends.
        if (_left.Length <= 0 || UnityEngine.Time.time - _leftAt > Linger) return "";
        return _left;
    }

    /// <summary>The weather to blame right now, or "" for none.</summary>
    internal static string Culprit()
    {
        // Blame goes in this order: the applied weather, a weather that ended within Linger
        // seconds, the burning sun, shroom rain that is wanted, and then cactus rain unless ball
        // mode is over.
        string applied = FinalAscentWeather.Applied ?? "";
        if (applied.Length > 0) return applied;
        if (_left.Length > 0 && UnityEngine.Time.time - _leftAt <= Linger) return _left;
        if (FinalAscentMesaSun.Burning) return "sun";
        if (FinalAscentSize.Wanted != 0 && FinalAscentSize.Special == 0 && !FinalAscentWeatherApi.PhaseIsApi(ShroomKey))
            return ShroomKey;
        // Cactus rain is the fallback blame only while its phase is not handled by the weather
        // API.
        if (!FinalAscentBallMode.Over && !FinalAscentWeatherApi.PhaseIsApi("cactusrain"))
            return "cactusrain";
        return "";
    }

    /// <summary>Deaths counted once per weather start, for consenting players only.</summary>
    private static readonly Counter Lethal = new Counter("APOBL");
    private static readonly System.Collections.Generic.HashSet<string> LethalSeen = new System.Collections.Generic.HashSet<string>();

    /// <summary>Supply crates dropped and opened.</summary>
    private static readonly Counter Supply = new Counter("APOBS");

    private static string _running = "";
    private static string _left = "";
    private static float _leftAt = -100f;
    private static readonly System.Collections.Generic.Dictionary<int, string> FaintCause = new System.Collections.Generic.Dictionary<int, string>();

    /// <summary>
    /// One set of named counts, kept in memory on the master client and published as a room property.
    /// </summary>
    private sealed class Counter
    {
        private readonly string _key;
        private readonly System.Collections.Generic.Dictionary<string, int> _local = new System.Collections.Generic.Dictionary<string, int>();

        internal Counter(string key)
        {
            _key = key;
        }

        internal void Add(string what, int many = 1)
        {
            // Counts written by clients other than the master are dropped, so only the master's
            // numbers reach the room.
            if (string.IsNullOrEmpty(what) || Photon.Pun.PhotonNetwork.InRoom && !Photon.Pun.PhotonNetwork.IsMasterClient) return;
            // Every add reads the whole tally, changes one entry, and writes the whole string
            // back.
            System.Collections.Generic.Dictionary<string, int> tally = Read();
            int have;
            tally.TryGetValue(what, out have);
            tally[what] = have + many;
            Write(tally);
        }

        /// <summary>Forgets the counts and removes the room property.</summary>
        internal void Clear()
        {
            _local.Clear();
            // Setting a property to null removes it from the room. Only the master client does
            // this, matching who writes.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
                props.Add(_key, null);
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }
        }

        internal System.Collections.Generic.Dictionary<string, int> Read()
        {
            System.Collections.Generic.Dictionary<string, int> tally = new System.Collections.Generic.Dictionary<string, int>();
            string wire = null;
            object value;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(_key, out value))
                wire = value as string;
            // The master client reads its own counts from memory; everyone else reads the room property.
            if ((wire == null || _local.Count > 0 && PhotonNetwork.IsMasterClient))
            {
                foreach (System.Collections.Generic.KeyValuePair<string, int> pair in _local)
                    tally[pair.Key] = pair.Value;
                // The master falls through to parse the property only when its memory is empty,
                // for example right after taking over from another master client.
                if (wire == null || tally.Count > 0) return tally;
            }
            // Example: "wind=4;cold=2" parses to wind 4 and cold 2.
            foreach (string part in wire.Split(new[] { ';' }))
            {
                int equals = part.IndexOf('=');
                int count;
                // Parts with no '=', with an empty name, or with a count that is not a number are
                // skipped. A name containing ';' or '=' would not survive the round trip.
                if (equals > 0 && int.TryParse(part.Substring(equals + 1), out count)) tally[part.Substring(0, equals)] = count;
            }
            return tally;
        }

        private void Write(System.Collections.Generic.Dictionary<string, int> tally)
        {
            // Memory is rebuilt from the full tally, so memory and the published string always
            // match.
            _local.Clear();
            System.Text.StringBuilder value = new System.Text.StringBuilder();
            foreach (System.Collections.Generic.KeyValuePair<string, int> pair in tally)
            {
                _local[pair.Key] = pair.Value;
                if (value.Length > 0) value.Append(';');
                value.Append(pair.Key).Append('=').Append(pair.Value);
            }
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
                props.Add(_key, value.ToString());
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }
        }
    }
}

/// <summary>
/// Every knockout of a climber who was awake and alive is handed to the weather tally.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPCA_PassOut))]
internal static class FinalAscentTallyFaint
{
    /// <summary>
    /// The state is captured before the RPC changes it. Checking afterwards would always see the
    /// climber as already knocked out.
    /// </summary>
    private static void Prefix(Character __instance, out bool __state)
    {
        // A knockout of a climber who is already down or dead is not a new knockout.
        __state = __instance.data != null && !__instance.data.passedOut && !__instance.data.dead;
    }

    private static void Postfix(Character __instance, bool __state)
    {
        if (__state) FinalAscentWeatherTally.Fainted(__instance);
    }
}

/// <summary>
/// Every death of a climber who was alive and not just spawned is handed to the weather tally.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die))]
internal static class FinalAscentTallyDeath
{
    /// <summary>A climber's first seconds are not counted.</summary>
    private const float ArrivalGrace = 5f;

    internal static void Install()
    {
        PlayerHandler.CharacterRegistered += Registered;
    }

    private static void Registered(Character who)
    {
        // The arrival time is keyed by view ID. A re-registered view overwrites it and restarts
        // the grace period.
        if (who != null && who.photonView != null) Born[who.photonView.ViewID] = UnityEngine.Time.time;
    }

    /// <summary>0: not counted; 1: died from a faint; 2: died awake.</summary>
    internal static int Before(Character who)
    {
        if (who.data == null || who.data.dead) return 0;
        // Example: a climber registered at 100s who dies at 103s is within the 5-second grace and
        // is not counted.
        bool fresh = who.photonView != null && Born.TryGetValue(who.photonView.ViewID, out float at) && UnityEngine.Time.time - at < ArrivalGrace;
        // Being knocked out at the moment of death keeps the faint's blame.
        return fresh ? 0 : who.data.passedOut ? 1 : 2;
    }

    private static void Prefix(Character __instance, out int __state)
    {
        __state = Before(__instance);
    }

    private static void Postfix(Character __instance, int __state)
    {
        if (__state != 0) FinalAscentWeatherTally.Died(__instance, __state == 1);
    }

    private static readonly System.Collections.Generic.Dictionary<int, float> Born = new System.Collections.Generic.Dictionary<int, float>();
}

/// <summary>Zombification counts as a death like the other paths do.</summary>
[HarmonyPatch(typeof(Character), "FinishZombifying")]
internal static class FinalAscentTallyZombie
{
    private static void Prefix(Character __instance, out int __state)
    {
        // This uses the same rule as RPCA_Die, so zombification is blamed like any other death.
        __state = FinalAscentTallyDeath.Before(__instance);
    }

    private static void Postfix(Character __instance, int __state)
    {
        if (__state != 0) FinalAscentWeatherTally.Died(__instance, __state == 1);
    }
}

/// <summary>
/// The weather report window.
/// </summary>
internal sealed class FinalAscentWeatherWindow : MenuWindow
{
    public override bool openOnStart { get { return false; } }

    public override bool showCursorWhileOpen { get { return true; } }

    public override bool blocksPlayerInput { get { return true; } }

    public override bool closeOnUICancel { get { return true; } }

    public override bool closeOnPause { get { return true; } }

    public override bool selectOnOpen { get { return false; } }
}
