/*
 * Runs a flood whose water level rises to a goal, can be re-aimed, and drains again; it also
 * answers whether a point is under water and acts on whatever the water covers. Static entry
 * points (Run, Swell, SwellFront, SwellEverywhere, Ebb) create one persistent host object when
 * needed and call Begin, BeginSwell or Drain. Those calls set _from, _to, _startedAt and a
 * duration, and Update eases _level between them every frame before running the per-frame effects.
 * SurfaceAt and Wet combine the weather water, the tide and the pockets; Quench, MarkWet and
 * Covers all rely on them. A swell uses fixed timings and an x-axis front, and drains by itself
 * once no wave holds it.
 */
using System;
using System.Collections.Generic;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        /// <summary>
        /// Counts the planned groups per kind in eight slots indexed by the kind's numeric value,
        /// then writes one log line. A kind value outside 0..7 would throw here.
        /// </summary>
        private void LogCritters(List<FinalAscentShoreFlat.CritterGroup> plan)
        {
            var kinds = new int[8];

            foreach (FinalAscentShoreFlat.CritterGroup g in plan)
            {
                kinds[(int)g.Kind]++;
            }

            Plugin.Log.LogInfo(
                Tag + $" Sea-floor critters: chain place {_drawPlace}, {plan.Count} groups planned (cucumbers {kinds[0]}, crabs {kinds[1]},"
                    + $" snails {kinds[2]}, hermits {kinds[3]}, dusters {kinds[4]}, octopus {kinds[5]}, rays {kinds[6]}, seahorses {kinds[7]});"
                    + " validated near the camera.");
        }

        /// <summary>
        /// Accumulates the cost of one frame of critter work, timed from `started` (a
        /// realtimeSinceStartup reading). Once _critterFrames reaches FishReportEvery it logs the
        /// averages and peaks and zeroes every counter, so each report covers only the frames since
        /// the previous one.
        /// </summary>
        private void CritterCost(float started)
        {
            // Seconds become milliseconds: started at 10.000 and now 10.002 adds 2 ms.
            _critterMs += (Time.realtimeSinceStartup - started) * 1000d;
            // Keeps the largest instance count seen in the current reporting window.
            _critterMost = Mathf.Max(_critterMost, _critterBatch.Total);
            ++_critterFrames;

            if (_critterFrames < FishReportEvery)
            {
                return;
            }

            // The mean is total milliseconds over frames, for example 3 ms over 60 frames prints
            // 0.050.
            Plugin.Log.LogInfo(
                Tag + $" Sea-floor critters: mean {_critterMs / _critterFrames:0.000} ms over {_critterFrames} frames, up to {_critterMost} instances,"
                    + $" {_caveCritters.Count} cave groups, {_inks} ink clouds, {_sandPuffs} sand puffs,"
                    + $" {_squidInks} squid squirts ({_inkHits} on the own screen).");
            _critterFrames = 0;
            _critterMs = 0;
            _critterMost = 0;
            _inks = 0;
            _sandPuffs = 0;
            _squidInks = 0;
            _inkHits = 0;
        }

        /// <summary>
        /// False when no flood object exists yet.
        /// </summary>
        internal static bool Active => _instance != null && _instance._active;

        internal static bool WeatherOn => _instance != null && _instance._weather;

        // a character counts as wet for 2.5 s after it was last under the surface
        internal static bool WetRecently(Character who)
        {
            // WetAt is stamped by MarkWet every active frame. A character never stamped counts as
            // dry. Last wet at 10.0 means still wet at 12.4 but not at 12.6.
            return who != null
                && WetAt.TryGetValue(who.GetInstanceID(), out float at)
                && Time.time - at <= 2.5f;
        }

        /// <summary>
        /// Records the current time for every character whose centre lies below the combined
        /// surface. WetRecently measures its grace period from these stamps.
        /// </summary>
        private void MarkWet()
        {
            foreach (Character character in Character.AllCharacters)
            {
                if (character != null && Wet(character.Center))
                {
                    WetAt[character.GetInstanceID()] = Time.time;
                }
            }
        }

        /// <summary>
        /// Static query for other code; it is false with no instance or while the flood is
        /// inactive, even if a tide is present.
        /// </summary>
        internal static bool Covers(Vector3 at)
        {
            return _instance != null && _instance._active && _instance.Wet(at);
        }

        /// <summary>
        /// Strictly below: a point exactly on the surface counts as dry.
        /// </summary>
        private bool Wet(Vector3 at)
        {
            return at.y < SurfaceAt(at);
        }

        /// <summary>
        /// Takes the weather water (or float.MinValue when it is off) and raises it to the tide
        /// height when the tide is on, so the higher of the two wins: weather 100 and tide 102 give
        /// 102. With neither, MinValue leaves everything dry. Pockets, when any exist, get the
        /// final say through PocketSurface.
        /// </summary>
        private float SurfaceAt(Vector3 at)
        {
            float surface = _weather ? WeatherAt(at) : float.MinValue;
            surface = _tideOn ? Mathf.Max(surface, TideAt(at)) : surface;

            if (_pockets.Length == 0)
            {
                return surface;
            }

            return PocketSurface(at, surface, false);
        }

        /// <summary>
        /// Curve is an optional height function that returns NaN where it has no value. Behind the
        /// front the flat _level applies, lifted to the curve if that is higher. Ahead of the front
        /// only the curve counts, and without one the point is dry. With _level 50 and curve 55
        /// behind the front, the result is 55.
        /// </summary>
        private float WeatherAt(Vector3 at)
        {
            float curve = Curve != null ? Curve(at) : float.NaN;

            if (Behind(at))
            {
                return !float.IsNaN(curve) ? Mathf.Max(_level, curve) : _level;
            }

            return !float.IsNaN(curve) ? curve : float.MinValue;
        }

        /// <summary>
        /// During a swell with a gap, everything outside the gap is behind. Otherwise, with the
        /// clip off everything is behind. With the clip on, the sign of (x - front) * dir decides:
        /// front 100 and dir 1 put x=90 behind (-10) and x=110 ahead; dir -1 flips this.
        /// </summary>
        private bool Behind(Vector3 at)
        {
            if (_gapOn && _swell)
            {
                return !InGap(at.x);
            }

            return !_clipOn || (at.x - _clipX) * _clipDir <= 0f;
        }

        /// <summary>
        /// A running swell reports the "tsunami" key instead of the flood's own Key.
        /// </summary>
        internal static string WaterKey => _instance != null && _instance._swell ? "tsunami" : Key;

        /// <summary>
        /// True while a normal flood runs, meaning weather is on and it is neither a swell nor
        /// driven. Swell refuses to start then.
        /// </summary>
        internal static bool Busy =>
            _instance != null && _instance._weather && !_instance._swell && !_instance._driven;

        internal static bool WaterStirred =>
            TideFrozen || (_instance != null && (_instance._weather || _instance._tideDrop > 0f));

        /// <summary>
        /// Inclusive box test on x and z. The .x of each range is its lower bound and .y its upper.
        /// It also needs the tide on and a chain place that is not negative.
        /// </summary>
        internal static bool TideDrawnOver(Vector3 at)
        {
            FinalAscentFlood flood = _instance;
            return flood != null && flood._tideOn && flood._drawPlace >= 0
                && at.x >= flood._tideX.x && at.x <= flood._tideX.y
                && at.z >= flood._tideZ.x && at.z <= flood._tideZ.y;
        }

        private bool WaterMuted => FinalAscentWeatherApi.Muted(_swell ? "tsunami" : Key);

        /// <summary>
        /// Starts a swell at a fixed level with its front at `front`, moving along `dir` in x. The
        /// host survives scene loads, but Stays clears it once the active scene handle changes.
        /// </summary>
        internal static void Swell(float level, float rest, float dir, float front, Vector3 center)
        {
            // A normal flood in progress takes precedence, so the swell request is dropped.
            if (Busy)
            {
                return;
            }

            if (_instance == null)
            {
                GameObject host = new GameObject("FA_Flood");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<FinalAscentFlood>();
            }

            _instance.BeginSwell(level, rest, dir, front, center);
        }

        /// <summary>
        /// Moves the front; Behind reads the new value on the next query. Outside a swell this does
        /// nothing.
        /// </summary>
        internal static void SwellFront(float front)
        {
            if (_instance != null && _instance._swell)
            {
                _instance._clipX = front;
            }
        }

        /// <summary>
        /// With both the clip and the gap off, Behind is true everywhere, so the flat level covers
        /// the whole map.
        /// </summary>
        internal static void SwellEverywhere()
        {
            if (_instance != null && _instance._swell)
            {
                _instance._clipOn = false;
                _instance._gapOn = false;
            }
        }

        /// <summary>
        /// Drain sets its own duration first; the caller's `over` then replaces it, so the order
        /// matters. If Drain returned early because a drain was already running, the new duration
        /// still applies and rescales the running _k.
        /// </summary>
        internal static void Ebb(float over)
        {
            if (_instance != null && _instance._swell)
            {
                _instance.Drain();
                _instance._drainFor = over;
            }
        }

        /// <summary>
        /// Seconds the rise takes. A swell always uses 15 s. A normal flood not run by the weather
        /// owner uses 15 s times the stage growth, cut to 80% in deluge mode: growth 1.5 with
        /// deluge gives 18 s. An owned flood uses the configured "rise" value, floored at
        /// FoamFrozen.
        /// </summary>
        private float RiseNow
        {
            get
            {
                if (_swell || !FinalAscentWeatherApi.Owns(Key))
                {
                    return 15f * (_swell ? 1f : _grown) * (_deluge && !_swell && !_driven ? 0.8f : 1f);
                }

                return Mathf.Max(FinalAscentWeatherApi.F(Key, "rise", 15f * _grown), FoamFrozen);
            }
        }

        /// <summary>
        /// A 4 s lead comes before the water starts rising, unless the owner configured a rise of
        /// zero or less.
        /// </summary>
        private static float LeadFor =>
            FinalAscentWeatherApi.Owns(Key) && FinalAscentWeatherApi.F(Key, "rise", 15f) <= 0f ? 0f : 4f;

        /// <summary>
        /// Subscribes so setting changes reach a running flood; OnDestroy removes the handler again
        /// so the static event does not keep a destroyed component.
        /// </summary>
        private void Awake()
        {
            FinalAscentWeatherApi.Retuned += OnRetuned;
        }

        private void OnDestroy()
        {
            FinalAscentWeatherApi.Retuned -= OnRetuned;
        }

        /// <summary>
        /// Reacts only to this flood's key and only while a normal flood is rising. Draining, swell
        /// and driven water ignore setting changes.
        /// </summary>
        private void OnRetuned(string key)
        {
            if (key != Key || !_weather || _draining || _swell || _driven)
            {
                return;
            }

            // The anchor stays at the current centre unless a campfire supplies a new one.
            Vector3 anchor = _center;
            // Must run before RiseNow below, which scales by _grown.
            RefreshGrown();

            float target;

            if (FinalAscentWeatherApi.Has(Key, "Level"))
            {
                target = FinalAscentWeatherApi.F(Key, "Level", 0f);
            }
            else
            {
                // Without a configured Level, the goal is recomputed from the target campfire;
                // with no campfire the current goal stays.
                Campfire fire = Target();

                if (fire != null)
                {
                    anchor = Aim(fire);
                    target = Goal(fire, anchor, out _);
                }
                else
                {
                    target = _to;
                }
            }

            float seconds = RiseNow;

            // If both the goal and the duration moved by less than FoamFrozen, the rise is left
            // untouched.
            if (Mathf.Abs(target - _to) < FoamFrozen && Mathf.Abs(seconds - _riseSet) < FoamFrozen)
            {
                return;
            }

            Reconfigure(target, anchor, seconds);
            Plugin.Log.LogInfo(Tag + $" Flash Flood: mod value changed - water rises to {_to:0} in {seconds:0.#} s.");
        }

        /// <summary>New goal: re-baseline the rise at the running level.</summary>
        private void Reconfigure(float goal, Vector3 center, float rise)
        {
            // Starting from the running level avoids a jump when the goal changes mid-rise.
            _from = _level;
            _to = goal;
            _center = center;
            _riseSet = rise;

            // Keeps the drained level at least 20 m under the goal: goal 100 and rest 90 become
            // rest 80.
            if (_rest > _to - 20f)
            {
                _rest = _to - 20f;
            }

            // Restarting the clock makes _k begin again at 0 from the new baseline. _draining is
            // not touched.
            _startedAt = Time.time;
            HideVanilla();
        }

        /// <summary>
        /// Puts flat water at `level` at once. _from and _to are equal, and _startedAt lies 15 s in
        /// the past, which matches the swell's 15 s RiseNow, so _k is already 1 on the first
        /// Update.
        /// </summary>
        private void BeginSwell(float level, float rest, float dir, float front, Vector3 center)
        {
            // Read before the flags below change; a flood that grows out of tide-only water has
            // its air capped to AirMax.
            bool wasTide = TideOnly;
            _driven = false;

            _swell = true;
            _grown = 1f;
            _gapOn = false;

            _clipOn = true;
            _clipDir = dir;
            _clipX = front;

            _center = new Vector3(center.x, level, center.z);
            _to = level;
            _from = level;
            // Rest at least 20 m under the level: level 50 with rest 40 gives 30.
            _rest = Mathf.Min(rest, level - 20f);
            _begunAt = Time.time;
            _startedAt = Time.time - 15f; // already risen
            _draining = false;
            _active = true;
            _weather = true;
            if (wasTide)
            {
                _air = Mathf.Min(_air, AirMax);
            }

            // Stays compares against this handle and clears the flood after a scene change.
            _scene = (int)SceneManager.GetActiveScene().handle;
            // Retarget never reaches this time, so a swell is never re-aimed.
            _goalAt = float.MaxValue;

            // Same setup order as Begin.
            Load();
            Build();
            Slowness();
            HideVanilla();
        }

        internal static float Under { get; private set; }

        internal static float Depth { get; private set; }

        internal static bool Swimming { get; private set; }

        /// <summary>
        /// On: creates the host if needed, reads deluge mode, then starts. Off: cancels any
        /// deferred start and drains.
        /// </summary>
        internal static void Run(bool on)
        {
            if (on)
            {
                if (_instance == null)
                {
                    GameObject host = new GameObject("FA_Flood");
                    DontDestroyOnLoad(host);
                    _instance = host.AddComponent<FinalAscentFlood>();
                }

                _instance._deluge = FinalAscentWeather.RunsExtreme(Key);
                _instance.Begin();
            }
            else if (_instance != null)
            {
                _instance._pendingBegin = false;
                _instance.Drain();
            }
        }

        private static bool CanBegin =>
            FinalAscentPlace.InRun() || (FinalAscentPlace.AtAirport() && FinalAscentWeatherApi.Owns(Key));

        /// <summary>
        /// False as soon as the active scene differs from the one the flood began in. Otherwise it
        /// stays in a run, or at the airport for a swell or an owned flood.
        /// </summary>
        private bool Stays()
        {
            if (SceneManager.GetActiveScene().handle != (SceneHandle)_scene)
            {
                return false;
            }

            return FinalAscentPlace.InRun()
                || (FinalAscentPlace.AtAirport()
                    && (_swell || FinalAscentWeatherApi.Owns(Key)));
        }

        private void Begin()
        {
            // Deferred start; Update calls Begin again once the builder is done, a local character
            // exists and CanBegin holds.
            if (FinalAscentBuilder.Building || Character.localCharacter == null || !CanBegin)
            {
                // retry as soon as the level is in
                _pendingBegin = true;
                return;
            }

            _pendingBegin = false;

            float lowest = Lowest();
            Campfire fire = Target();
            Character local = Character.localCharacter;

            if (fire == null && local == null)
            {
                Plugin.Log.LogWarning(Tag + " Flash Flood: no campfire and no player - no water.");
                return;
            }

            // Centre on the aimed campfire point, or on the local player.
            _center = fire != null ? Aim(fire) : local.Center;
            // Rest lies 15 m below the lowest living player (or the centre when none): lowest 40
            // gives 25.
            _rest = (lowest < float.MaxValue ? lowest : _center.y) - 15f;
            RefreshGrown();
            string why;
            
            if (FinalAscentWeatherApi.Has(Key, "Level"))
            {
                _to = FinalAscentWeatherApi.F(Key, "Level", 0f);
                why = "mod value Level";
            }
            else
            {
                _to = GoalFor(fire, _center, out why);
            }
            // Then at least 20 m below the goal, as in Reconfigure.
            if (_rest > _to - 20f)
            {
                _rest = _to - 20f;
            }

            // A cold start means no flood was running, or the water was driven; only then does the
            // lead delay apply.
            bool startCold = !_weather || _driven;
            bool wasTide = TideOnly;
            _driven = false;
            _swell = false;
            _clipOn = false;
            // A flood already running continues from its present level instead of dropping back to
            // rest.
            _from = _weather ? _level : _rest;
            _begunAt = Time.time;

            _leadFor = LeadFor;
            _riseSet = RiseNow;
            float lead = startCold ? _leadFor : 0f;
            // How long the weather owner says this weather has already run; -1 when it is not
            // owned or not a cold start.
            double scheduled = startCold && FinalAscentWeatherApi.Owns(Key)
                ? FinalAscentWeatherApi.RunningFor(Key)
                : -1;
            // More than half a second in counts as joining mid-way.
            bool mid = scheduled > 0.5;

            // Already past lead plus rise: the water starts fully risen. With lead 4, rise 15 and
            // scheduled 25, _startedAt lies 15 s back and _k is 1.
            if (mid && scheduled >= _leadFor + _riseSet)
            {
                _from = _to;
                _startedAt = Time.time - _riseSet;
            }
            else
            if (mid)
            {
                // Partly done: scheduled 10 gives now + 4 - 10, so _k starts at 6/15 = 0.4.
                // Scheduled 2 leaves 2 s of lead.
                _startedAt = Time.time + _leadFor - (float)scheduled;
            }
            else
            {
                _startedAt = Time.time + lead;
            }

            _draining = false;
            _active = true;
            _weather = true;

            if (wasTide)
            {
                _air = Mathf.Min(_air, AirMax);
            }

            _scene = (int)SceneManager.GetActiveScene().handle;

            Load();
            Build();
            Slowness();
            HideVanilla();

            // The surge coroutine runs only while some lead time remains, waiting out what is
            // left: 2 s in the example above, or the full lead on a fresh start (0 if warm).
            if (!mid || scheduled < _leadFor)
            {
                StartCoroutine(Surge(mid ? _leadFor - (float)scheduled : lead));
            }

            // First Retarget check one second later.
            _goalAt = Time.time + 1f;
            Plugin.Log.LogInfo(Tag + $" Flash Flood: water rises from {_from:0} to {_to:0} ("
                + why
                + (fire != null && FinalAscentDescentRules.InStage ? ", descent: at its start camp" : "")
                + $"), air {(NoAir ? "no bar" : AirMax.ToString("0") + " s")}, own shader {(_sheetShader != null ? "yes" : "no")}.");
        }

        /// <summary>
        /// Ignored when no weather runs, a drain is already under way, or the water is driven.
        /// </summary>
        private void Drain()
        {
            if (!_weather || _draining || _driven)
            {
                return;
            }

            _draining = true;
            // An owned normal flood uses the configured "drain" seconds (default 20 times growth,
            // floored at FoamFrozen). Otherwise it takes 20 s, times growth unless this is a
            // swell.
            _drainFor = !_swell && FinalAscentWeatherApi.Owns(Key)
                ? Mathf.Max(FinalAscentWeatherApi.F(Key, "drain", 20f * _grown), FoamFrozen)
                : 20f * (_swell ? 1f : _grown);

            // Update lerps from here toward _rest while _draining is set.
            _from = _level;
            _startedAt = Time.time;

            Plugin.Log.LogInfo(Tag + " Flash Flood: water drains.");
        }

        /// <summary>A swell with no wave behind it for 5 s drains on its own.</summary>
        private void Orphan()
        {
            // Any frame in which a wave holds the swell, or no swell is rising, resets the
            // counter, so only 5 continuous seconds count.
            if (!_swell || _draining || FinalAscentTsunami.Holds)
            {
                _orphan = 0f;
                return;
            }

            _orphan += Time.deltaTime;

            if (_orphan < 5f)
            {
                return;
            }

            _orphan = 0f;
            // With no clip and no curve, WeatherAt falls back to the flat level everywhere while
            // the water drains.
            _clipOn = false;
            Curve = null;
            Plugin.Log.LogWarning(Tag + " Flash Flood: Tsunami water without a wave - it drains.");
            Drain();
        }

        // ---------------------------------------------------------------- campfires

        /// <summary>Every campfire in the world (the game keeps one static list).</summary>
        internal static List<Campfire> Fires()
        {
            // Never null; falls back to the shared empty list.
            return FireList() ?? NoFires;
        }

        /// <summary>
        /// Runs at most every 0.5 s. While weather runs, the "douse" setting can turn it off;
        /// tide-only water always douses.
        /// </summary>
        private void Quench()
        {
            if (Time.time < _douseAt || (_weather && !FinalAscentWeatherApi.B(Key, "douse", true)))
            {
                return;
            }

            _douseAt = Time.time + 0.5f;
            KeepTrack();

            List<Campfire> fires = Fires();

            for (int i = fires.Count - 1; i >= 0; i--)
            {
                Campfire fire = fires[i];
                // A null fire passes through; Soaked returns false for it.
                bool burning = fire != null && fire.state == Campfire.FireState.Lit;

                if (!Soaked(fire, burning && !Kept(fire)))
                {
                    continue;
                }

                PhotonView net = fire.GetComponent<PhotonView>();

                // Only the owner sends, so each fire gets one RPC. AllBuffered also delivers it to
                // players who join later.
                if (net != null && net.IsMine)
                {
                    net.RPC("Extinguish_Rpc", RpcTarget.AllBuffered);
                }
            }

            for (int i = Item.ALL_ITEMS.Count - 1; i >= 0; i--)
            {
                Item item = Item.ALL_ITEMS[i];

                if (item == null || !item.gameObject.activeInHierarchy || !item.TryGetComponent(out Lantern lantern))
                {
                    continue;
                }

                // A lantern counts as lit when its light object is active; only lit candle
                // lanterns are put out.
                bool lit = lantern.lanternLight != null && lantern.lanternLight.gameObject.activeSelf;

                if (!Soaked(lantern, lit && Candle(item)))
                {
                    continue;
                }

                PhotonView net = lantern.GetComponent<PhotonView>();

                // A lantern without a PhotonView is handled locally; a networked one only by its
                // owner.
                if (net == null || net.IsMine)
                {
                    lantern.SnuffLantern();
                    Empty(lantern);
                }
            }
        }

        /// <summary>
        /// Candle if its safe zone is flagged as a candle, or its plain object name starts with
        /// "Candle".
        /// </summary>
        private static bool Candle(Item item)
        {
            GloomSafeZone zone = item.GetComponent<GloomSafeZone>();
            return (zone != null && zone.isCandle)
                || FinalAscentNames.Plain(item.gameObject.name).StartsWith("Candle", StringComparison.Ordinal);
        }

        /// <summary>
        /// Zeroes the fuel field, the stored fuel data and the use percentage, then ForceSync
        /// pushes the emptied state.
        /// </summary>
        private static void Empty(Lantern lamp)
        {
            LanternFuel(lamp) = 0f;
            lamp.GetData<FloatItemData>(DataEntryKey.Fuel, () => new FloatItemData()).Value = 0f;

            if (lamp.item != null)
            {
                lamp.item.SetUseRemainingPercentage(0f);
            }

            lamp.ForceSync();
        }

        /// <summary>
        /// Needs three seconds of continuous burning under water. The first wet check only records
        /// the time. Leaving the water or going out clears the record. Wet at 10.0, with checks
        /// every 0.5 s, gives false up to 12.5 and true at 13.0. The record is then removed, so a
        /// relit object starts fresh.
        /// </summary>
        private bool Soaked(Component thing, bool burning)
        {
            if (thing == null)
            {
                return false;
            }

            if (!burning || !Wet(thing.transform.position))
            {
                _wet.Remove(thing);
                return false;
            }

            if (!_wet.TryGetValue(thing, out float since))
            {
                _wet[thing] = Time.time;
                return false;
            }

            // wet for at least three seconds before it is put out
            if (Time.time - since < 3f)
            {
                return false;
            }

            _wet.Remove(thing);
            return true;
        }

        // ---------------------------------------------------------------- measuring

        private static float Goal(Campfire fire, Vector3 center, out string why)
        {
            Place place = FinalAscentPlace.Current();

            if (place == Place.Kiln || place == Place.Citadel)
            {
                float summit = Summit();

                if (!float.IsNaN(summit) && (fire == null || center.y < summit - 30f))
                {
                    why = $"{place}: 15 m below the summit ({summit:0})";
                    return summit - 15f;
                }
            }

            if ((place == Place.Gloom || place == Place.Caldera) && fire != null)
            {
                why = $"{place}: campfire '{fire.name}' + 50 m";
                return center.y + 50f;
            }

            if (fire == null && FinalAscentWeatherApi.Owns(Key))
            {
                float floor = Lowest();

                if (floor < float.MaxValue)
                {
                    why = "no campfire: 3 m above the lowest player";
                    return floor + 3f;
                }
            }

            why = fire != null
                ? $"campfire '{fire.name}' - 15 m"
                : "no campfire, at the player";
            return center.y - 15f;
        }

        /// <summary>
        /// The chain instance of the running stage, only in a chain build, with a valid ordinal,
        /// above 100 percent and grown along the height axis; otherwise null.
        /// </summary>
        private static ChainInstance GrownPlace()
        {
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;

            if (stage == null || !FinalAscentBuilder.ChainBuild
                || stage.Ordinal < 0 || stage.Ordinal >= FinalAscentChain.Instances.Count)
            {
                return null;
            }

            ChainInstance inst = FinalAscentChain.Instances[stage.Ordinal];
            return inst.Percent > 100 && FinalAscentGrow.PlanOf(inst.Kind).Axis == ScaleAxis.Height
                ? inst
                : null;
        }

        /// <summary>
        /// The surge cap of the running stage: its own growth maximum. Infinity off a grown stage.
        /// </summary>
        internal static float GrownCap(out ChainKind kind)
        {
            ChainInstance inst = GrownPlace();
            // Shore is reported when the stage is not grown.
            kind = ChainKind.Shore;

            if (inst == null)
            {
                return float.PositiveInfinity;
            }

            kind = inst.Kind;
            return FinalAscentGrow.PlanOf(inst.Kind).Whole;
        }

        private void RefreshGrown()
        {
            // A configured Level turns off stage scaling.
            _grown = FinalAscentWeatherApi.Has(Key, "Level") ? 1f : StageFactor();
        }

        /// <summary>
        /// Percent over 100: a stage at 150 percent gives 1.5; ungrown stages give 1.
        /// </summary>
        private static float StageFactor()
        {
            ChainInstance inst = GrownPlace();

            if (inst == null)
            {
                return 1f;
            }

            return inst.Percent / 100f;
        }

        /// <summary>
        /// 150 percent adds 7.5 s; 100 percent adds none.
        /// </summary>
        internal static float ExtraRiseSeconds => 15f * (StageFactor() - 1f);

        /// <summary>
        /// 150 percent gives 30 s.
        /// </summary>
        internal static float DrainSeconds => 20f * StageFactor();

        /// <summary>The level used without a campfire or summit rule: 3 m above the lowest player.</summary>
        internal static float? DefaultLevel()
        {
            // Inside a run, a campfire target or a known Kiln or Citadel summit sets the goal
            // instead, so no default is given.
            if (FinalAscentPlace.InRun())
            {
                if (Target() != null)
                {
                    return null;
                }

                Place place = FinalAscentPlace.Current();

                if ((place == Place.Kiln || place == Place.Citadel) && !float.IsNaN(Summit()))
                {
                    return null;
                }
            }

            float lowest = Lowest();

            // Catches the MaxValue that Lowest returns when nobody is alive.
            if (!(lowest < float.MaxValue))
            {
                return null;
            }

            return lowest + 3f;
        }

        /// <summary>
        /// Lowest centre height of living players, or float.MaxValue when there are none.
        /// </summary>
        private static float Lowest()
        {
            float lowest = float.MaxValue;

            foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
            {
                if (character != null && character.data != null && !character.data.dead)
                {
                    lowest = Mathf.Min(lowest, character.Center.y);
                }
            }

            return lowest;
        }

        internal static float Summit()
        {
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            GameObject root = stage != null ? stage.Root : null;

            // Falls back to the map's current segment; any exception during that lookup counts as
            // no root.
            if (root == null)
            {
                try
                {
                    MapHandler map = Singleton<MapHandler>.Instance;
                    root = map != null ? map.segments[(int)map.GetCurrentSegment()].segmentParent : null;
                }
                catch (Exception)
                {
                    root = null;
                }
            }

            if (root == null)
            {
                return float.NaN;
            }

            // Cached per root in static fields: a root already measured is not measured again,
            // even if its meshes change.
            if (root == _summitRoot)
            {
                return _summitTop;
            }

            float top = float.MinValue;

            // Highest top edge of all enabled mesh bounds; NaN when the root has none.
            foreach (MeshRenderer mesh in root.GetComponentsInChildren<MeshRenderer>())
            {
                if (mesh != null && mesh.enabled)
                {
                    top = Mathf.Max(top, mesh.bounds.max.y);
                }
            }

            _summitRoot = root;
            _summitTop = top > float.MinValue ? top : float.NaN;
            return _summitTop;
        }

        /// <summary>
        /// Once per second, only for a permanent flood that is rising.
        /// </summary>
        private void Retarget()
        {
            if (!_weather || _draining || Time.time < _goalAt || !FinalAscentPerma.Is(Key))
            {
                return;
            }

            _goalAt = Time.time + 1f;
            Campfire fire = Target();

            if (fire == null)
            {
                return;
            }

            Vector3 anchor = Aim(fire);
            float goal = GoalFor(fire, anchor, out _);

            // Only raises the goal by more than 1 m, or lowers it by more than 1 m under descent
            // rules: with _to 100, a goal of 100.8 is ignored and 102 re-aims.
            if (goal <= _to + 1f && !(FinalAscentDescentRules.Any && goal < _to - 1f))
            {
                return;
            }

            RefreshGrown();
            Reconfigure(goal, anchor, RiseNow);
        }

        internal static Vector3 Aim(Campfire fire)
        {
            // The stage top from the descent rules wins over the fire's own position.
            return FinalAscentDescentRules.StageTop(out Vector3 top) ? top : fire.transform.position;
        }

        internal static Campfire Target()
        {
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            // The stage exit is preferred over its campfire object; inactive children are searched
            // too.
            GameObject exit = stage == null ? null : stage.Exit != null ? stage.Exit : stage.Campfire;
            Campfire descent = exit != null ? exit.GetComponentInChildren<Campfire>(true) : null;

            if (descent != null)
            {
                return descent;
            }

            try
            {
                descent = MapHandler.Exists ? MapHandler.CurrentCampfire : null;
            }
            catch (Exception)
            {
                descent = null;
            }

            if (descent != null)
            {
                return descent;
            }

            // the lowest campfire more than 5 m above every living player
            float playerHigh = float.MinValue;

            foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
            {
                if (character != null && character.data != null && !character.data.dead)
                {
                    playerHigh = Mathf.Max(playerHigh, character.Center.y);
                }
            }

            Campfire best = null;

            // Rest parts and island fires are skipped. With the highest player at 100 and fires at
            // 103, 110 and 140, the pick is 110.
            foreach (Campfire fire in FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (FinalAscentGrow.IsRestPart(fire.transform))
                {
                    continue;
                }

                if (FinalAscentRestGrill.IsIsland(fire))
                {
                    continue;
                }

                float high = fire.transform.position.y;

                if (high > playerHigh + 5f && (best == null || high < best.transform.position.y))
                {
                    best = fire;
                }
            }

            return best;
        }

        // ---------------------------------------------------------------- water's presentation

        /// <summary>
        /// The camera the water is drawn for - the main camera, or Camera.main where it is not around.
        /// </summary>
        private static Camera Eye()
        {
            Camera main = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
            return main != null ? main : Camera.main;
        }

        /// <summary>
        /// Tide and idle sea hazards run even while the flood is inactive.
        /// </summary>
        private void Update()
        {
            Tide();
            SeaHazardsIdle();

            if (!_active)
            {
                if (_pendingBegin && !FinalAscentBuilder.Building && Character.localCharacter != null && CanBegin)
                {
                    Begin();
                }

                return;
            }

            // With only tide water active, a deferred flood start is retried here.
            if (!_weather && _pendingBegin && !FinalAscentBuilder.Building
                && Character.localCharacter != null && CanBegin)
            {
                Begin();
            }

            if (!Stays())
            {
                _pendingBegin = false;
                Clear();
                return;
            }

            if (_weather)
            {
                Orphan();
                // Progress of the rise or drain, clamped to 0..1. RiseNow is read each frame, so
                // changed settings apply at once.
                _k = Mathf.Clamp01((Time.time - _startedAt) / (_draining ? _drainFor : RiseNow));
                // SmoothStep eases both ends. From 0 to 100 over 15 s, 7.5 s gives 50, and 3.75 s
                // gives k 0.25, eased to 0.156, so 15.6.
                _level = Mathf.Lerp(_from, _draining ? _rest : _to, Mathf.SmoothStep(0f, 1f, _k));
            }
            else
            {
                _level = _tideLevel;
            }

            _view = ViewLevel();

            // Unless the tide fits it, the surface object sits at the level, following the camera
            // when _surfaceLook exists, or at the centre otherwise.
            if (_surface != null && !FitTide())
            {
                Vector3 at = new Vector3(_center.x, _level, _center.z);
                Camera cam = _surfaceLook != null ? Eye() : null;

                if (cam != null)
                {
                    // whole metres under the camera
                    Vector3 eye = cam.transform.position;
                    at = new Vector3(Mathf.Round(eye.x), _level, Mathf.Round(eye.z));
                }

                _surface.transform.position = at;
            }

            Retarget();
            Quench();
            Submerge();
            Look();
            Bubble();
            Splashes();
            PlungeSound();
            Rush();
            Hum();
            Muffle();
            Hush();
            Swim();
            MarkWet();

            Character local = Character.localCharacter;

            // Towing only applies to a living local character with input.
            if (local != null && local.data != null && local.input != null && !local.data.dead)
            {
                Tow(local);
            }

            Air();
            NightCold();
            CoolHeat();
            Deluge();
            ChillGlow();

            Camera eyeCam = Eye();

            // The pocket tick gets the camera position, or the origin when no camera is found.
            FinalAscentFloodPockets.Tick(
                transform,
                Pocket(),
                eyeCam != null ? eyeCam.transform.position : Vector3.zero,
                Popped);
            Balloons();

            // A finished drain ends only the weather if a tide is still on, leaving the tide
            // water; otherwise the whole flood is cleared.
            if (_weather && _draining && _k >= 1f)
            {
                if (_tideOn)
                {
                    EndWeather();
                    return;
                }

                Clear();
            }
        }

        // ---------------------------------------------------------------- the player in the water

        private void Emit(Vector3 at, float depth, bool small, bool own = false)
        {
            // Upward speed between 0.8 and 1.3 units per second.
            float up = UnityEngine.Random.Range(0.8f, 1.3f);
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
            {
                position = at + UnityEngine.Random.insideUnitSphere * 0.04f,
                velocity = new Vector3(UnityEngine.Random.Range(-0.08f, 0.08f), up, UnityEngine.Random.Range(-0.08f, 0.08f)),
                startLifetime = Mathf.Max(Mathf.Min(depth, 15f * UnityEngine.Random.Range(0.8f, 1.2f)) / up, 0.2f),
                startSize = (small ? UnityEngine.Random.Range(0.02f, 0.05f) : UnityEngine.Random.Range(0.04f, 0.1f))
                    * (own ? 0.7f : 1f)
            };

            _bubbles.Emit(p, 1);
        }

        /// <summary>
        /// Reads the walk, jump and sprint numbers off the game's own swamp water, once.
        /// </summary>
        private void Slowness()
        {
            if (_slowFound)
            {
                return;
            }

            // Set before searching, so a level without swamp water is not searched again.
            _slowFound = true;
            WaterZone swamp = null;

            foreach (WaterZone zone in FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Material look = zone.waterPlane != null ? zone.waterPlane.sharedMaterial : null;

                // The first water zone, inactive ones included, whose plane material name contains
                // "swamp" in any case. Without one, the current values stay.
                if (look != null && look.name.IndexOf("swamp", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    swamp = zone;
                    break;
                }
            }

            if (swamp != null)
            {
                _slowWalk = swamp.movementModifierDeep;
                _slowJump = swamp.jumpMultiplier;
                _noSprint = swamp.disableSprintJump;
            }
        }
    }
}
