using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>Every status the local climber takes on while upright, handed to the harm record.</summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class FinalAscentHarmWatch
    {
        /// <summary>
        /// Only a status that was actually added counts, and only a positive amount, on the local
        /// climber while alive and not passed out.
        /// </summary>
        private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, bool __result)
        {
            if (!__result || amount <= 0f || __instance.character == null || !__instance.character.IsLocal
                || __instance.character.data == null || __instance.character.data.dead
                || __instance.character.data.passedOut)
                return;
            FinalAscentWeatherHarm.Note(statusType, amount);
        }
    }

    /// <summary>
    /// Per phase, it counts strikes, knockouts, deaths, seconds run, lethal deaths and supply
    /// crates. Only the host (or a game out of a room) writes them, and clients read the room
    /// property.
    /// </summary>
    internal static class FinalAscentWeatherTally
    {
        // Room property keys.
        internal const string RoomKey = "APOB";       // a weather phase → times it struck

        internal const string SupplyDropped = "drop";       // crates sent by air
        internal const string SupplyOpened = "open";      // and the ones someone got to

        // A cause that another mod has claimed for itself.
        private const string Claimed = "-";

        internal const float FireGrace = 10f;

        // --------------------------------------------------------------
        // SEEN
        // --------------------------------------------------------------
        internal static void Count(string key)
        {
            // Settle the last run round before it's replaced.
            Flush();
            Starts.Add(key, 1);
            // A null key becomes empty, so the length and equality checks elsewhere hold.
            _shown = key ?? "";
            _shownSeconds = 0;
            _shownHarmed = false;
        }

        internal const string ShroomKey = "shroomrain";

        /// <summary>
        /// SEEN GOES BACK. A phase counted on the strength of a weather that never stood up is struck off
        /// again, so no distribution ever rates one the catalogue said ran but didn't. True only if
        /// something was actually taken back (the host only). <paramref name="seconds"/> is what it ran for here.
        /// </summary>
        internal static bool Uncount(string key, out int seconds)
        {
            // Seconds stay zero on every false return.
            seconds = 0;
            // WHAT STANDS UP IS THE REAL PHASE
            if (!string.IsNullOrEmpty(key) && key != _shown && FinalAscentFierce.Of(key) == _shown)
                key = _shown;

            // Only the phase counted last can go back. It can't if it has already knocked out or
            // killed someone, and a client in a room never can.
            if (string.IsNullOrEmpty(key) || key != _shown || _shownHarmed
                || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient))
                return false;
            // The open round's seconds never reached Spans, so they are handed back and dropped
            // rather than flushed.
            if (_running == key)
            {
                seconds = _pending;
                _pending = 0;
            }
            // For example, 25 flushed seconds plus 3 still open gives 28.
            seconds += _shownSeconds;
            // Only the flushed seconds are in Spans to take back.
            if (_shownSeconds > 0)
                Spans.Take(key, _shownSeconds);
            // Take drops the entry once it reaches zero, so a single strike vanishes from the
            // table.
            Starts.Take(key, 1);
            _shown = "";
            _shownSeconds = 0;
            // The leftover of a struck-off phase can no longer be blamed by Culprit or Lingering.
            if (_left == FinalAscentFierce.Base(key)) _left = "";
            return true;
        }

        // ===== Exercise, the whole counting machine =================
        internal static void Fake(string key, int starts, int faints, int deaths, int seconds)
        {
            // This bypasses the shown-phase tracking, so Uncount never takes these back. On a
            // client in a room, Add ignores it.
            Starts.Add(key, starts);
            Faints.Add(key, faints);
            Deaths.Add(key, deaths);
            Spans.Add(key, seconds);
        }

        // --------------------------------------------------------------
        // A CLIENT'S ALREADY-FALLEN, EXCUSED
        // --------------------------------------------------------------
        /// <summary>
        /// Forget every COUNT this machine is keeping locally, because the next snapshot from the host
        /// replaces them. (Nothing is cleared in the room.)
        /// </summary>
        internal static void DropLocal()
        {
            // _written goes false, so Read falls back to the room's copy until a seed arrives.
            foreach (var c in new[] { Starts, Faints, Deaths, Spans, Lethal, Supply })
                c.Forget();
            LethalSeen.Clear();
        }

        // --------------------------------------------------------------
        // THE HOST'S NUMBERS, ONTO A CLIENT
        // --------------------------------------------------------------
        /// <summary>
        /// Put the host's packed numbers into the counter kept under <paramref name="key"/>; a client
        /// runs no round, so it has none of its own.
        /// </summary>
        internal static void Seed(string key, string packed)
        {
            // Only the counter whose room key matches takes the numbers. An unknown key is
            // ignored.
            foreach (var c in new[] { Starts, Faints, Deaths, Spans, Lethal, Supply })
                if (c.Key == key) c.Seed(packed);
        }

        /// <summary>
        /// Wipe the run's numbers and forget any round still running ON THIS MACHINE, so a new run
        /// never adds onto the last one. Only the host clears the room's copy.
        /// </summary>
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
            // The open round is dropped without a Flush, so its seconds are lost rather than added
            // to the new run.
            _running = "";
            _pending = 0;
            FaintCause.Clear();
            _left = "";
            _leftX = false;
            _shown = "";
            _shownSeconds = 0;
            _shownHarmed = false;
        }

        // What stood up and when it stopped — for the poison in the air once the cloud
        // has gone, which still sits in every body it reached.
        private static string _left = "";
        /// <summary>
        /// Whether the weather that left did so in its extreme form. LeftExtreme reads it.
        /// </summary>
        private static bool _leftX;

        // The phase last counted, how long it has run since, and whether it has harmed anyone.
        private static string _shown = "";
        private static int _shownSeconds;
        private static bool _shownHarmed;

        // See it for a little while afterwards: an ice spear fells a climber a second or two after leaving.
        private const float Linger = 15f;
        /// <summary>
        /// It starts far in the past, so nothing lingers before the first Left call.
        /// </summary>
        private static float _leftAt = -100f;

        // ===== Reading the record back ==============================
        internal static Dictionary<string, int> Read() => Starts.Read();
        internal static Dictionary<string, int> ReadFaints() => Faints.Read();
        internal static Dictionary<string, int> ReadLethal() => Lethal.Read();

        // Sent by air, or opened on the ground — one tally, two counts.
        internal static void Crate(string what) => Supply.Add(what, 1);

        internal static int ReadCrates(string what)
        {
            // A kind never counted reads as 0.
            Supply.Read().TryGetValue(what, out var tonnes);
            return tonnes;
        }

        internal static Dictionary<string, int> ReadDeaths() => Deaths.Read();

        internal static Dictionary<string, int> ReadSpans()
        {
            var tally = Spans.Read();
            // Read returns a fresh dictionary, so adding the open seconds here is for display only
            // and never reaches the counter.
            if (_pending > 0 && _running.Length > 0)
            {
                tally.TryGetValue(_running, out var have);
                tally[_running] = have + _pending;          // a run round still open, from there on its feet
            }
            return tally;
        }

        // --------------------------------------------------------------
        // TIME ON
        // --------------------------------------------------------------
        internal static void Tick()
        {
            // The harm record ticks on every machine, ahead of the host-only check below.
            FinalAscentWeatherHarm.Tick();
            FinalAscentWeatherHarm.Keep();            // still standing for someone who was there
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;    // the host counts, if there is one
            // While calm nothing is running. Otherwise the applied weather is mapped to the key it
            // is tallied under.
            var now = FinalAscentWeatherCalm.Now ? "" : FinalAscentFierce.Tallied(FinalAscentWeather.Applied ?? "");
            // THE SUN FIGURES ON ITS OWN, because it is THE weather and not one of it: a sun run
            // that beat the storm came out as nothing at all.
            if (now.Length == 0 && FinalAscentMesaSun.Burning && !FinalAscentRestPause.Paused) now = "sun";
            // On a phase change, the old round's seconds are written under the old key before the
            // switch.
            if (now != _running)
            {
                Flush();
                _running = now;
            }
            // With nothing running, no seconds build up.
            if (now.Length == 0) return;
            // Each Tick counts as one second of the running phase.
            _pending++;
            // A 35-tick round writes at 10, 20 and 30, and once more at the change: four room
            // writes instead of 35.
            if (_pending >= PushSeconds)          // every PushSeconds ticks from here on
                Flush();
        }

        /// <summary>
        /// Ten ticks at a sitting before the open round is written out.
        /// </summary>
        private const int PushSeconds = 10;

        /// <summary>
        /// From now, the key lingers for Linger seconds as a possible culprit.
        /// </summary>
        internal static void Left(string key, bool extreme = false)
        {
            _left = key ?? "";
            _leftX = extreme;
            _leftAt = Time.time;
        }

        /// <summary>
        /// Did the weather that just left stand up in its extreme form, and is it still lingering?
        /// </summary>
        internal static bool LeftExtreme(string key)
            => _leftX && _left.Length > 0 && key == _left && Time.time - _leftAt <= Linger;

        /// <summary>
        /// What felled each body, by view, so a later death is charged to the same cause.
        /// </summary>
        private static readonly Dictionary<int, string> FaintCause = new Dictionary<int, string>();

        /// <summary>
        /// Nothing is written when nothing ran, but the open count is always reset.
        /// </summary>
        private static void Flush()
        {
            if (_pending > 0 && _running.Length > 0)
            {
                Spans.Add(_running, _pending);
                // The shown phase's flushed seconds are kept apart so Uncount can take exactly
                // these back.
                if (_running == _shown) _shownSeconds += _pending;
            }
            _pending = 0;
        }

        // A round still open, so a whole one is a few writes, not a thousand.
        private static string _running = "";
        private static int _pending;
        /// <summary>
        /// Each counter has its own room property key, so they never overwrite each other.
        /// </summary>
        private static readonly Counter Starts = new Counter(RoomKey);
        private static readonly Counter Faints = new Counter("APOBF");
        private static readonly Counter Deaths = new Counter("APOBD");
        private static readonly Counter Spans = new Counter("APOBT");
        private static readonly Counter Lethal = new Counter("APOBL");

        /// <summary>
        /// Which deaths have already been counted as lethal, so one is counted once.
        /// </summary>
        private static readonly HashSet<string> LethalSeen = new HashSet<string>();
        private static readonly Counter Supply = new Counter("APOBS");      // what came down, and how much

        // --------------------------------------------------------------
        // REPORTS
        // --------------------------------------------------------------
        internal static void Fainted(Character who)
        {
            if (!Valid(who)) return;
            // Judge the cause the moment the body falls, and keep it for a later death.
            var cause = FinalAscentWeatherApi.ClaimsFaint
                ? Claimed
                : FinalAscentFierce.Tallied(Culprit());
            // The cause is stored even when empty or claimed, so a later death reads the same
            // verdict.
            FaintCause[who.photonView.ViewID] = cause;
            // A claimed cause is neither booked in the harm record nor counted here.
            if (cause == Claimed) return;     // letting them have it entirely
            // The harm record is kept only for this machine's own climber, on every machine, host
            // or not.
            if (who.IsLocal && !string.IsNullOrEmpty(cause))
                FinalAscentWeatherHarm.Deed(cause, 225, 1f);
            // Only the host, or a game out of a room, adds to the counts.
            if (!Counting(who)) return;
            if (!string.IsNullOrEmpty(cause))
            {
                Faints.Add(cause, 1);
                // A phase that has knocked someone out can no longer be struck off.
                _shownHarmed |= cause == _shown;
                Plugin.Log.LogInfo($"[FinalAscent] Weather report: '{who.name}' knocked out by '{cause}'.");
            }
        }

        internal static void Died(Character who, bool fromFaint)
        {
            if (!Valid(who)) return;
            // A body that FAINTED and was finished off later is killed by what felled
            // it — judged when it fell. Judging again here would hand the death to
            // whatever happens to be about at the moment of dying.
            if (!fromFaint
                || !FaintCause.TryGetValue(who.photonView.ViewID, out var cause)
                || string.IsNullOrEmpty(cause))
                cause = FinalAscentWeatherApi.ClaimsFaint
                    ? Claimed
                    : FinalAscentFierce.Tallied(Culprit());
            // The entry is dropped, so it can't outlast this body.
            FaintCause.Remove(who.photonView.ViewID);
            if (cause == Claimed) return;     // letting them have it entirely
            if (who.IsLocal && !string.IsNullOrEmpty(cause))
                FinalAscentWeatherHarm.Deed(cause, 226, 1f);
            if (!Counting(who)) return;
            if (!string.IsNullOrEmpty(cause))
            {
                Deaths.Add(cause, 1);
                _shownHarmed |= cause == _shown;
                // The key pairs the cause with its strike count. The first death in the third
                // strike of a phase is "x#3", and later deaths in that same strike add no lethal
                // count.
                Read().TryGetValue(cause, out var already);
                var owner = who.photonView != null ? who.photonView.Owner : null;
                // Without an owner or that owner's consent, no lethal count is made, though the
                // death still counts.
                if (owner != null && FinalAscentDailyRun.Consents(owner)
                    && LethalSeen.Add(cause + "#" + already))
                    Lethal.Add(cause, 1);
                Plugin.Log.LogInfo($"[FinalAscent] Weather report: '{who.name}' died from '{cause}'.");
            }
        }

        // Shroom — which has no Countdown of its own to ask.
        internal static bool ShroomTime() =>
            FinalAscentWeather.Applied == ShroomKey || Lingering() == ShroomKey
            || (FinalAscentSize.Wanted != FinalAscentSize.Mode.None && FinalAscentSize.Special == FinalAscentSize.Mode.None
                && !FinalAscentWeatherApi.PhaseIsApi(ShroomKey));

        /// <summary>
        /// What stood up last, if its cloud is still in the air.
        /// </summary>
        internal static string Lingering()
        {
            if (_left.Length > 0 && Time.time - _leftAt <= Linger)
                return _left;
            return "";
        }

        /// <summary>
        /// The weather standing now; else what stood up last while it lingers; else the sun, the
        /// shroom size change, or the cactus rain.
        /// </summary>
        internal static string Culprit()
        {
            // WHAT IS HERE RIGHT NOW: the weather itself, then what is left of what it
            // did — WHICHEVER THAT IS.
            var applied = FinalAscentWeather.Applied ?? "";
            // The order sets precedence: the weather now, then a leftover within Linger seconds,
            // then the sun, the shroom size change, and last the cactus rain.
            if (applied.Length > 0) return applied;
            if (_left.Length > 0 && Time.time - _leftAt <= Linger) return _left;
            if (FinalAscentMesaSun.Burning) return "sun";
            if (FinalAscentSize.Wanted != FinalAscentSize.Mode.None && FinalAscentSize.Special == FinalAscentSize.Mode.None
                && !FinalAscentWeatherApi.PhaseIsApi(ShroomKey)) return ShroomKey;
            // Cactus rain is the fallback whenever ball mode isn't over and no API phase holds it.
            if (!FinalAscentBallMode.Over && !FinalAscentWeatherApi.PhaseIsApi("cactusrain")) return "cactusrain";
            return "";
        }

        // --------------------------------------------------------------

        private static bool Counting(Character who)
            => Valid(who) && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);

        /// <summary>
        /// Bots, zombies, and bodies outside the apocalypse or the run are never charged.
        /// </summary>
        private static bool Valid(Character who)
            => who != null && who.data != null && !who.isBot && !who.isZombie
            && who.photonView != null
            && FinalAscentApocalypse.Active && FinalAscentPlace.InRun();

        // The totals live in a room property, absent until something has been counted;
        // away from a room they live here alone.
        private sealed class Counter
        {
            internal Counter(string key) { _key = key; }

            private readonly string _key;

            // Whether this machine's own copy is the one to trust over the room's.
            private bool _written;

            // What this machine has counted itself — away from the room, and what a
            // client keeps once the host's numbers are seeded in.
            private readonly Dictionary<string, int> _local = new Dictionary<string, int>();

            internal void Add(string what, int many = 1)
            {
                // An empty key is never counted.
                if (string.IsNullOrEmpty(what)) return;
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
                // This reads, changes and writes back the whole table, so every Add rewrites the
                // full property.
                var tally = Read();
                tally.TryGetValue(what, out var have);
                tally[what] = have + many;
                Write(tally);
            }

            /// <summary>
            /// Take back what a count was too generous with; anything left at zero or below is dropped.
            /// </summary>
            internal void Take(string what, int many)
            {
                if (string.IsNullOrEmpty(what)) return;
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
                var tally = Read();
                // Nothing is taken from a kind never counted.
                if (!tally.ContainsKey(what)) return;
                var left = new Dictionary<string, int>();
                foreach (var pair in tally)
                {
                    var n = pair.Key == what ? pair.Value - many : pair.Value;
                    // A count at zero or below is removed, so 1 taken from 1 drops the key.
                    if (n > 0) left[pair.Key] = n;
                }
                Write(left);
            }

            // The room property this counter is kept under.
            internal string Key => _key;

            /// <summary>
            /// The host's numbers ARE this machine's now.
            /// </summary>
            internal void Seed(string packed)
            {
                _local.Clear();
                // Read still prefers a room property on a client, so this copy is used only while
                // the room has none.
                _written = true;
                foreach (var pair in (packed ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var cut = pair.IndexOf('=');
                    // Pairs with no key or an unreadable number are skipped.
                    if (cut > 0 && int.TryParse(pair.Substring(cut + 1),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out var got))
                        _local[pair.Substring(0, cut)] = got;
                }
            }

            /// <summary>
            /// Let go of the local copy, leaving the room's untouched.
            /// </summary>
            internal void Forget()
            {
                _local.Clear();
                // Clearing _written lets Read trust the room's copy again.
                _written = false;
            }

            /// <summary>
            /// Drop the local copy; only the host also clears the room's property.
            /// </summary>
            internal void Clear()
            {
                _local.Clear();
                _written = false;
                // Setting the key to null removes the property from the room for everyone.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { _key, null } });
            }

            internal Dictionary<string, int> Read()
            {
                var tally = new Dictionary<string, int>();
                string packed = null;
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.CustomProperties != null
                    && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(_key, out var hasKey))
                    packed = hasKey as string;
                // Once the host has written, it builds on its own latest numbers. Out of a room,
                // or with no property yet, the local copy is all there is.
                if (packed == null || (_written && PhotonNetwork.IsMasterClient))
                {
                    foreach (var pair in _local) tally[pair.Key] = pair.Value;
                    return tally;
                }
                // Pairs without '=' or with a bad number are skipped, so an empty string yields an
                // empty table.
                foreach (var pair in packed.Split(';'))
                {
                    var cut = pair.IndexOf('=');
                    if (cut > 0 && int.TryParse(pair.Substring(cut + 1), out var got))
                        tally[pair.Substring(0, cut)] = got;
                }
                return tally;
            }

            private void Write(Dictionary<string, int> tally)
            {
                _local.Clear();
                _written = true;                       // from the first write on, this record is mine
                var packed = new StringBuilder();
                // Packed as "key=n;key=n". For example, {a:2, b:1} becomes "a=2;b=1".
                foreach (var pair in tally)
                {
                    _local[pair.Key] = pair.Value;
                    if (packed.Length > 0) packed.Append(';');
                    packed.Append(pair.Key).Append('=').Append(pair.Value);
                }
                // Out of a room, only the local copy holds the numbers.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { _key, packed.ToString() } });
            }
        }
    }

    /// <summary>
    /// What felled a body is JUDGED AT THE MOMENT IT FELLS, because afterwards the body is gone — and
    /// reads as a different animal.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPCA_PassOut")]
    internal static class FinalAscentTallyFaint
    {
        /// <summary>
        /// This is true only if the body was up and alive before the call, so a repeated pass-out
        /// isn't counted twice.
        /// </summary>
        private static void Prefix(Character __instance, out bool __state)
            => __state = __instance.data != null && !__instance.data.passedOut && !__instance.data.dead;

        private static void Postfix(Character __instance, bool __state)
        {
            if (__state) FinalAscentWeatherTally.Fainted(__instance);
        }
    }

    /// <summary>A death, charged to what felled the body if it fainted first.</summary>
    [HarmonyPatch(typeof(Character), "RPCA_Die")]
    internal static class FinalAscentTallyDeath
    {
        /// <summary>
        /// Without this, Born stays empty and no arrival grace applies.
        /// </summary>
        internal static void Install() => PlayerHandler.CharacterRegistered += Registered;

        /// <summary>
        /// Stamped when the body is registered, per view — so a death moments after arrival is not counted.
        /// </summary>
        private static void Registered(Character who)
        {
            if (who != null && who.photonView != null)
                Born[who.photonView.ViewID] = Time.time;
        }

        private const float ArrivalGrace = 5f;        // their own arrival frames run several moves

        /// <summary>
        /// 0: no death to count; 1: died after fainting; 2: died upright.
        /// </summary>
        internal static int Before(Character who)
        {
            // A body that was ALREADY dead before the call is not a new death, and one only
            // moments old is still settling in (its arrival frames can flap it flat).
            if (who.data == null || who.data.dead
                || (who.photonView != null
                    && Born.TryGetValue(who.photonView.ViewID, out var born)
                    && Time.time - born < ArrivalGrace))
                return 0;
            // A body already passed out is charged to whatever felled it.
            return who.data.passedOut ? 1 : 2;
        }

        private static void Prefix(Character __instance, out int __state)
            => __state = Before(__instance);

        private static void Postfix(Character __instance, int __state)
        {
            if (__state != 0) FinalAscentWeatherTally.Died(__instance, __state == 1);
        }
        private static readonly Dictionary<int, float> Born = new Dictionary<int, float>();
    }

    /// <summary>The turn INTO a zombie — a death too: from here there is no getting back up.</summary>
    [HarmonyPatch(typeof(Character), "FinishZombifying")]
    internal static class FinalAscentTallyZombie
    {
        /// <summary>
        /// The same test as a death: already-dead or newly arrived bodies are skipped, and a
        /// fainted one is charged to its faint cause.
        /// </summary>
        private static void Prefix(Character __instance, out int __state)
            => __state = FinalAscentTallyDeath.Before(__instance);

        private static void Postfix(Character __instance, int __state)
        {
            if (__state != 0) FinalAscentWeatherTally.Died(__instance, __state == 1);
        }
    }

    /// <summary>
    /// The weather that set off an area blast, stamped onto the blast so the damage it does
    /// is charged to it.
    /// </summary>
    internal sealed class FinalAscentBlastSource : MonoBehaviour { internal string Key; internal static string Pending; }

    /// <summary>Read the reserved blast and stamp it onto whatever the fire hatches.</summary>
    [HarmonyPatch(typeof(AOE), "OnEnable")]
    internal static class FinalAscentBlastSourceTag
    {
        /// <summary>
        /// This runs ahead of other prefixes, so the tag is in place before anything else handles
        /// the blast.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(AOE __instance)
        {
            // Pending is set only while a wisp explodes, so other blasts get no tag.
            var pending = FinalAscentBlastSource.Pending;
            if (pending == null || __instance == null) return;
            var tag = __instance.GetComponent<FinalAscentBlastSource>();
            // An existing tag is reused and its key overwritten.
            if (tag == null) tag = __instance.gameObject.AddComponent<FinalAscentBlastSource>();
            tag.Key = pending;
        }
    }

    /// <summary>
    /// Credit the damage of a tagged blast to the weather that fired it.
    /// </summary>
    [HarmonyPatch(typeof(AOE), "Explode")]
    internal static class FinalAscentBlastSourceScope
    {
        private static void Prefix(AOE __instance, out FinalAscentWeatherApi.SourceScope __state)
        {
            var tag = __instance != null ? __instance.GetComponent<FinalAscentBlastSource>() : null;
            // An untagged blast gets the default scope, which charges no weather.
            __state = tag != null && !string.IsNullOrEmpty(tag.Key)
                ? FinalAscentWeatherApi.From(tag.Key)
                : default(FinalAscentWeatherApi.SourceScope);
        }

        /// <summary>
        /// The finalizer closes the scope even if Explode throws.
        /// </summary>
        private static void Finalizer(FinalAscentWeatherApi.SourceScope __state) => __state.Dispose();
    }

    /// <summary>The wisp's blast is the storm's.</summary>
    [HarmonyPatch(typeof(Peak.GhostBall), "Explode")]
    internal static class FinalAscentGhostBlastSource
    {
        /// <summary>
        /// Blasts enabled during this call pick up the key through the OnEnable tag.
        /// </summary>
        private static void Prefix(Peak.GhostBall __instance)
            => FinalAscentBlastSource.Pending = FinalAscentWispSwarm.BlastKey(__instance);

        /// <summary>
        /// Cleared even if Explode throws, so later blasts aren't charged to the wisp.
        /// </summary>
        private static void Finalizer() => FinalAscentBlastSource.Pending = null;
    }

    /// <summary>A bite from a zombie the spore cloud raised is the spore cloud's.</summary>
    [HarmonyPatch(typeof(MushroomZombieBiteCollider), "OnTriggerEnter")]
    internal static class FinalAscentZombieBiteSource
    {
        private static void Prefix(MushroomZombieBiteCollider __instance, out FinalAscentWeatherApi.SourceScope __state)
        {
            __state = default(FinalAscentWeatherApi.SourceScope);
            var zombie = __instance != null ? __instance.parentZombie : null;
            var viewing = zombie != null ? zombie.photonView : null;
            // Only zombies raised by the spore cloud are charged. A bloomed one goes to the fierce
            // form of spores.
            if (viewing == null || !FinalAscentSporeCloud.Raised(viewing)) return;
            __state = FinalAscentWeatherApi.From(FinalAscentSporeCloud.Bloomed(viewing)
                ? FinalAscentFierce.Of("spores") : "spores");
        }

        private static void Finalizer(FinalAscentWeatherApi.SourceScope __state) => __state.Dispose();
    }

    /// <summary>THE POISON THAT OUTLIVES THE BODY — what ran it is still sitting in it.</summary>
    [HarmonyPatch(typeof(Peak.Afflictions.Affliction_PoisonOverTime), "UpdateEffect")]
    internal static class FinalAscentGhostPoisonUnbooked
    {
        /// <summary>
        /// Only the one poison held as GhostPoison runs under the unbooked scope. Every other
        /// poison is left alone.
        /// </summary>
        private static void Prefix(Peak.Afflictions.Affliction_PoisonOverTime __instance, out FinalAscentWeatherHarm.NobodyScope __state)
            => __state = __instance != null && __instance == FinalAscentWeatherHarm.GhostPoison
                ? FinalAscentWeatherHarm.Unbooked()
                : default(FinalAscentWeatherHarm.NobodyScope);

        private static void Finalizer(FinalAscentWeatherHarm.NobodyScope __state) => __state.Dispose();
    }
}
