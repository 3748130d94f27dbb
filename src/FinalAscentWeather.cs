using System;
using System.Collections.Generic;
using Photon.Pun;
using TrueFinalAscent.Api;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    // The weather registry and the weather that runs right now. Every weather layer registers its
    // WeatherEffect here (FinalAscentWeatherOwn); the cycle, the menu and the mod API start and stop
    // them through Start/Stop and ApplyApi. Two weathers can be applied at once: the dice's own
    // (Chosen/Applied) and one a mod asked for (AppliedApi).
    internal static class FinalAscentWeather
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>The host's chosen weather key; an empty string means none.</summary>
        internal const string ChosenKey = "APOW";
        /// <summary>The cycle clock at which the chosen weather started.</summary>
        internal const string StartKey = "APOWT";
        /// <summary>The chosen weather's span in seconds (0 until switched off).</summary>
        internal const string SpanKey = "APOWU";
        /// <summary>The chosen weather's number.</summary>
        internal const string SeqKey = "APOWS";
        /// <summary>Whether the chosen weather runs in its extreme version.</summary>
        internal const string ExtremeKey = "APOWX";
        /// <summary>The wind direction: true blows left.</summary>
        internal const string DirectionKey = "APOWD";

        private static readonly List<WeatherEffect> Effects = new List<WeatherEffect>();
        private static bool _building;

        private static string _chosen = "";
        private static bool _chosenX;
        private static string _applied = "";
        private static string _appliedApi = "";
        private static string _appliedApiOwner = "";

        /// <summary>The weather the dice (or the menu) chose, "" when none.</summary>
        internal static string Chosen => _chosen;
        /// <summary>The dice weather whose effect is switched on on this client, "" when none.</summary>
        internal static string Applied => _applied;
        internal static bool AppliedExtreme { get; private set; }
        /// <summary>The mod API's weather whose effect is switched on on this client, "" when none.</summary>
        internal static string AppliedApi => _appliedApi;
        internal static string AppliedApiOwner => _appliedApiOwner;
        /// <summary>Seconds the chosen weather runs for; 0 means until switched off.</summary>
        internal static float Span { get; private set; }
        /// <summary>Counts every start, so a plan made for one weather is not taken for the next.</summary>
        internal static int Seq { get; private set; }
        /// <summary>Storm, snow and sand blow to the left when set.</summary>
        internal static bool BlowsLeft { get; private set; }
        /// <summary>The wind's strength factor: the extreme version blows harder.</summary>
        internal static float Strength => AppliedExtreme ? 1.5f : 1f;
        /// <summary>What the sky rays and the wall checks hit: terrain and the map.</summary>
        internal static int TerrainMap => HelperFunctions.terrainMapMask.value;

        // --- registry ------------------------------------------------------------

        internal static void Register(WeatherEffect effect)
        {
            if (effect == null || string.IsNullOrEmpty(effect.Key)) return;
            // A second registration of a key replaces the first, so a rebuild refreshes labels.
            int at = Effects.FindIndex(e => e.Key == effect.Key);
            if (at >= 0) Effects[at] = effect;
            else Effects.Add(effect);
        }

        /// <summary>The registered weather of that key, or null.</summary>
        internal static WeatherEffect Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Ensure();
            foreach (WeatherEffect effect in Effects)
                if (effect.Key == key) return effect;
            return null;
        }

        private static void Ensure()
        {
            if (Effects.Count > 0 || _building) return;
            Rebuild();
        }

        /// <summary>Registers every weather again, so the labels follow the current language.</summary>
        internal static void Rebuild()
        {
            if (_building) return;
            _building = true;
            try { FinalAscentWeatherOwn.Register(); }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Weather registry: rebuild failed: " + e.Message); }
            finally { _building = false; }
        }

        /// <summary>True while this weather is the dice's applied one.</summary>
        internal static bool IsRunning(WeatherEffect effect) => effect != null && effect.Key.Length > 0 && effect.Key == _applied;

        // --- the dice's weather ------------------------------------------------------

        /// <summary>Starts a weather: span in seconds, 0 = until switched off.</summary>
        internal static void Start(string key, float span, bool extreme = false)
        {
            WeatherEffect effect = Find(key);
            if (effect == null)
            {
                Plugin.Log.LogWarning(Tag + " Weather '" + key + "' is not registered - not started.");
                return;
            }
            if (_chosen.Length > 0 && _chosen != key) Stop();
            _chosen = key;
            _chosenX = FinalAscentSaveLink.TakeWeatherExtreme(key) ?? extreme;
            Span = Mathf.Max(0f, span);
            Seq++;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                {
                    { ChosenKey, key }, { StartKey, FinalAscentWeatherCycle.Now() }, { SpanKey, Span },
                    { SeqKey, Seq }, { ExtremeKey, _chosenX }, { DirectionKey, BlowsLeft },
                });
            Apply();
        }

        /// <summary>Stops the chosen weather; the area goes back to normal.</summary>
        internal static void Stop()
        {
            Hashtable fields = StopTogether();
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(fields);
        }

        /// <summary>Stops the chosen weather here and hands back the room fields that end it, so
        /// that they can ride along with the next mod weather's order in one packet.</summary>
        internal static Hashtable StopTogether()
        {
            _chosen = "";
            _chosenX = false;
            Span = 0f;
            Apply();
            return new Hashtable { { ChosenKey, "" }, { StartKey, null }, { SpanKey, null }, { ExtremeKey, null } };
        }

        /// <summary>The dice hold this name: it is TFA's weather, not a mod's order.</summary>
        internal static bool DiceHolds(string key) => !string.IsNullOrEmpty(key) && _chosen == key;

        /// <summary>Whether the chosen weather of that key runs extreme.</summary>
        internal static bool ExtremeFor(string key) => !string.IsNullOrEmpty(key) && _chosen == key && _chosenX;

        /// <summary>The weather runs here, in its extreme version - by the dice or by a mod's order.</summary>
        internal static bool RunsExtreme(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (_applied == key) return AppliedExtreme;
            return _appliedApi == key && FinalAscentWeatherApi.ExtremeOf(key);
        }

        /// <summary>The running weather's span grows by add seconds.</summary>
        internal static void Prolong(string key, float add)
        {
            if (_chosen != key || Span <= 0f) return;
            Span += add;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { SpanKey, Span } });
        }

        /// <summary>The span is no longer known (a weather taken over runs until it is switched off).</summary>
        internal static void ForgetSpan() { Span = 0f; }

        /// <summary>True while the weather now running holds the day clock where it runs.</summary>
        internal static bool HoldsClock =>
            (_chosen.Length > 0 && FinalAscentWeatherBook.HoldsClock(_chosen, FinalAscentPlace.Current()))
            || FinalAscentWeatherApi.HoldsClock;

        // --- wind direction --------------------------------------------------------

        /// <summary>Turns the wind; the host tells the room.</summary>
        internal static void SetDirection(bool left)
        {
            NoteDirection(left);
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { DirectionKey, left } });
        }

        /// <summary>Takes a direction without telling anyone.</summary>
        internal static void NoteDirection(bool left)
        {
            if (BlowsLeft == left) return;
            BlowsLeft = left;
            Plugin.Log.LogInfo(Tag + " Wind turns " + (left ? "left." : "right."));
        }

        // --- announcements ---------------------------------------------------------

        /// <summary>The coming weather's warning: banner, sound and preparation.</summary>
        internal static void Announce(WeatherEntry entry)
        {
            if (entry == null) return;
            FinalAscentWeatherWarn.Show(entry);
        }

        /// <summary>A mod's weather is announced the same way, unless its order holds the warning back.</summary>
        internal static void AnnounceApi(WeatherEntry entry)
        {
            if (entry == null || !FinalAscentWeatherApi.Warned(entry.Key, entry.Warns)) return;
            FinalAscentWeatherWarn.Show(entry);
        }

        // --- applying ----------------------------------------------------------------

        /// <summary>Switches the effects so that what is applied matches what is chosen.</summary>
        private static void Apply()
        {
            if (_applied == _chosen && AppliedExtreme == _chosenX) return;
            string was = _applied;
            if (was.Length > 0)
            {
                _applied = "";
                AppliedExtreme = false;
                // The mod's weather of the same name keeps its effect on.
                if (was != _appliedApi) Switch(was, false, api: false);
            }
            if (_chosen.Length > 0)
            {
                _applied = _chosen;
                AppliedExtreme = _chosenX;
                if (_chosen != _appliedApi) Switch(_chosen, true, api: false);
                FinalAscentBadgeWeather.Began();
            }
            if (was != _applied) TfaWeather.Raise(new TfaWeatherChange(was, _applied, ""));
        }

        /// <summary>Applies the mod API's weather: the one its current order wants.</summary>
        internal static void ApplyApi()
        {
            string wanted = FinalAscentWeatherApi.WantedKey ?? "";
            if (wanted == _appliedApi) return;
            string was = _appliedApi, owner = _appliedApiOwner;
            if (was.Length > 0)
            {
                _appliedApi = "";
                if (was != _applied) Switch(was, false, api: true);
            }
            _appliedApiOwner = wanted.Length > 0 ? FinalAscentWeatherApi.OwnerOf(wanted) : "";
            if (wanted.Length > 0)
            {
                _appliedApi = wanted;
                if (wanted != _applied) Switch(wanted, true, api: true);
            }
            TfaWeather.Raise(new TfaWeatherChange(was, wanted, wanted.Length > 0 ? _appliedApiOwner : owner));
        }

        private static void Switch(string key, bool on, bool api)
        {
            WeatherEffect effect = Find(key);
            if (effect == null || effect.Set == null) return;
            // The name resolves to the mod's order (or to none) while its effect switches.
            FinalAscentWeatherApi.Setting(key, api, old: api && !on);
            try { effect.Set(on); }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Weather '" + key + "' " + (on ? "start" : "stop") + " threw: " + e); }
            finally { FinalAscentWeatherApi.Setting(null, false); }
        }

        /// <summary>Once a second: a follower takes the host's weather and wind from the room; the
        /// host puts back an effect that fell out of step.</summary>
        internal static void Watch()
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom?.CustomProperties != null)
            {
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                string key = props.TryGetValue(ChosenKey, out object k) ? k as string ?? "" : "";
                if (key.Length > 0 && Find(key) == null) key = "";
                bool x = props.TryGetValue(ExtremeKey, out object xo) && xo is bool xb && xb;
                if (key != _chosen || x != _chosenX)
                {
                    _chosen = key;
                    _chosenX = x;
                    Span = props.TryGetValue(SpanKey, out object so) && so is float sf ? sf : 0f;
                    if (props.TryGetValue(SeqKey, out object qo) && qo is int q) Seq = q;
                }
                if (props.TryGetValue(DirectionKey, out object d) && d is bool left) NoteDirection(left);
            }
            Apply();
            ApplyApi();
        }

        // --- where the weather reaches -----------------------------------------------

        /// <summary>Nothing solid above the point within reach: the open sky.</summary>
        internal static bool UnderSky(Vector3 at, float reach)
        {
            return !Physics.Raycast(at, Vector3.up, reach, TerrainMap, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Something solid stands between the two points.</summary>
        internal static bool Walled(Vector3 from, Vector3 to)
        {
            return Physics.Linecast(from, to, TerrainMap, QueryTriggerInteraction.Ignore);
        }

        private static readonly Vector3[] Rays =
        {
            Vector3.up,
            new Vector3(0.5f, 0.85f, 0f), new Vector3(-0.5f, 0.85f, 0f),
            new Vector3(0f, 0.85f, 0.5f), new Vector3(0f, 0.85f, -0.5f),
        };

        /// <summary>How open to the weather the point is, 0 under cover to 1 in the open: the share
        /// of open sky rays, ramped from lower to lower + margin.</summary>
        internal static float Exposure(Vector3 at, float lower = 0.5f, float margin = 0.2f)
        {
            int open = 0;
            foreach (Vector3 ray in Rays)
                if (!Physics.Raycast(at, ray.normalized, 40f, TerrainMap, QueryTriggerInteraction.Ignore)) open++;
            float share = open / (float)Rays.Length;
            if (margin <= 0f) return share >= lower ? 1f : 0f;
            return Mathf.Clamp01((share - lower) / margin);
        }
    }
}
