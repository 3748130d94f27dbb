/*
 * Runs the flood's deluge mode. It aims the water a fixed height above a campfire or summit,
 * remembers which campfires are in play, and fades in murk, sound and glowing veils over wet bags.
 * It also chills a wet local climber unless something nearby warms them. A static API lets a
 * downpour take over the water level, and per-place air pockets lower the water surface locally
 * until the scene changes. Canyon anglers run a per-frame step machine: lurk, strike, flee, hide,
 * return. Most per-frame work reads `_delugeLook`, a 0–1 fade that `DelugeLook` advances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        /// <summary>
        /// True only while deluge mode is on and the flood's own weather water is running, not
        /// under downpour control and not swelling.
        /// </summary>
        private bool Deluging { get { return _deluge && _weather && !_driven && !_swell; } }

        // In deluge mode the water aims 200 m above the campfire, or above
        // the summit in the Kiln and the Citadel while no campfire is near it.
        private float GoalFor(Campfire fire, Vector3 center, out string why)
        {
            // The base `Goal` result and its reason come back untouched when deluge mode is off.
            float goal = Goal(fire, center, out why);
            if (!_deluge)
            {
                return goal;
            }

            Place anchor = FinalAscentPlace.Current();
            // In the Kiln or Citadel the summit wins when it is readable and either no campfire
            // exists or the campfire sits more than 30 m below it. For example, with the summit at
            // 1000, a fire at 950 gives a goal of 1200, but a fire at 980 (above 970) falls
            // through to 1180.
            if (anchor == Place.Kiln || anchor == Place.Citadel)
            {
                float summit = Summit();
                if (!float.IsNaN(summit)
                    && (fire == null || center.y < summit - 30f))
                {
                    why = string.Format("Deluge, {0}: {1:0} m above the summit ({2:0})",
                        anchor, 200f, summit);
                    return summit + 200f;
                }
            }

            // Without a campfire the base goal stands and only a note is appended to its reason.
            if (fire == null)
            {
                why = why + ", Deluge without a campfire";
                return goal;
            }

            why = string.Format("Deluge: campfire '{0}' + {1:0} m", fire.name, 200f);
            // Example: a campfire centre at y 500 gives a goal of 700.
            return center.y + 200f;
        }

        // Remembers the campfire the water targets and the lit one before it;
        // everything is forgotten once the deluge is no longer kept.
        private void KeepTrack()
        {
            // Leaving deluge, losing the weather water or `FinalAscentPerma.Is(Key)` being false
            // wipes both remembered fires and the seeding flag.
            if (!_deluge || !_weather || !FinalAscentPerma.Is(FinalAscentFlood.Key))
            {
                _keepFire = null;
                _keptFire = null;
                _keepSeeded = false;
                return;
            }
            Campfire now = Target();
            // An unchanged target changes nothing, so `_keptFire` keeps pointing at the last lit
            // one.
            if (now == _keepFire)
            {
                return;
            }
            // On a switch, the outgoing target is remembered only if it is lit. Otherwise, on the
            // very first switch only, the previous stage's campfire is taken instead. Later unlit
            // switches leave `_keptFire` as it was.
            if (_keepFire != null && _keepFire.state == Campfire.FireState.Lit)
            {
                _keptFire = _keepFire;
            }
            else if (!_keepSeeded)
            {
                _keptFire = FinalAscentFlood.StartFire();
            }
            // Seeding from `StartFire` happens at most once until the state is wiped above.
            _keepSeeded = true;
            _keepFire = now;
        }

        // The campfire of the stage before the current one: its exit area,
        // or its campfire area when it has no exit.
        private static Campfire StartFire()
        {
            // Walks the stages in order and stops at the current one, so `previous` ends as the
            // stage listed just before it. With no current stage, or when the current one is
            // first, the result is null.
            FinalAscentStage now = FinalAscentSegments.CurrentStage;
            FinalAscentStage previous = null;
            if (now == null)
            {
                return null;
            }
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                if (stage == now)
                {
                    break;
                }
                previous = stage;
            }
            GameObject area = previous == null ? null
                : previous.Exit != null ? previous.Exit : previous.Campfire;
            if (area == null)
            {
                return null;
            }
            // The `true` argument lets an inactive campfire under the area be found as well.
            return area.GetComponentInChildren<Campfire>(true);
        }

        /// <summary>
        /// Null never counts; otherwise only the current target or the remembered lit fire before
        /// it counts.
        /// </summary>
        private bool Kept(Campfire fire)
        {
            return fire != null && (fire == _keepFire || fire == _keptFire);
        }

        /// <summary>
        /// Starts from the plain canyon water and darkens it. Hue weight and abyss scale with
        /// `_delugeLook`, so both fade in and out with the deluge.
        /// </summary>
        private FinalAscentShoreFlat.CanyonWater DelugeWater()
        {
            FinalAscentShoreFlat.CanyonWater water = FinalAscentShoreFlat.CanyonWaterPlain();
            water.On = true;
            water.DarkBy = 0.3f;
            water.DeepDark = new Vector4(10f, FinalAscentFlood.DelugeFloor, 0.45f, 10f);
            water.CamDepthMax = 10f;
            water.HueFrom = 10f;
            water.HueSpan = 133f;
            water.HueWeight = 0.7f * this._delugeLook;
            water.Abyss = this._delugeLook;
            water.Streaks = 0f;
            water.Murk = true;
            water.Flat = 10f;
            water.Span = 133f;
            return water;
        }

        // The murk band, centred on the camera along z.
        private Vector4 DelugeBand()
        {
            // A zero band switches the murk band off when the deluge look has faded out or `_cOn`
            // is set.
            if (_delugeLook <= 0f || this._cOn)
            {
                return Vector4.zero;
            }
            Camera camera = Eye();
            Vector3 at = camera != null ? camera.transform.position : _center;
            // Components are z minimum, z maximum, half-width and the viewer's x. For a camera at
            // z 100 the band runs from 100 − `DelugeBandFar` to 100 + `DelugeBandFar`. With no
            // camera, `_center` stands in for its position.
            return new Vector4(at.z - FinalAscentFlood.DelugeBandFar, at.z + FinalAscentFlood.DelugeBandFar,
                FinalAscentFlood.DelugeBandFar, at.x);
        }

        private void DelugeLook()
        {
            // `MoveTowards` with `deltaTime / 2` moves the look by 0.5 per second, so a full fade
            // in or out takes two seconds.
            _delugeLook = Mathf.MoveTowards(_delugeLook, Deluging ? 1f : 0f, Time.deltaTime / 2f);
            if (!_tideOn)
            {
                // While the tide is off, the bed sound is fed every frame that the look is above
                // zero or a bed source exists. `DelugeBed` returns 0 once the look is gone, so the
                // bed is still driven down to silence.
                if (_delugeLook > 0f || _cBed != null)
                {
                    this.NadirBed(this.DelugeBed());
                }
            }
            if (_cOn)
            {
                _dMurk = false; // the cannon bed owns its own pass and idle state
                return;
            }
            // A faded look clears the murk globals once and stops here.
            if (_delugeLook <= 0f)
            {
                this.DelugeMurkOff();
                return;
            }

            Camera eye = Eye();
            Vector3 p = eye != null ? eye.transform.position : _center;
            // Murk depth starts 10 below the `_view` datum and ends 110 below it, with the floor
            // extra scaled by the look. A datum of 300 gives 290 and 190.
            float datum = _view;
            Shader.SetGlobalVector(FinalAscentFlood.MurkBandId, this.DelugeBand());
            Shader.SetGlobalVector(FinalAscentFlood.MurkDepthId,
                new Vector4(datum - 10f, datum - 10f - 100f, 0f,
                    FinalAscentShoreFlat.CanyonMurkFloorExtra * _delugeLook));
            Shader.SetGlobalVector(FinalAscentFlood.MurkShapeId, new Vector4(6f, 1f, 0f, 12f));
            // Fog shade blends from 1 toward the canyon shade for the viewer's depth below the
            // datum minus 10, over a 133 m span, weighted by the look.
            _cFogShade = Mathf.Lerp(1f, FinalAscentShoreFlat.CanyonFogShade(
                datum - p.y - 10f, 133f), _delugeLook);
            // Marks that the murk globals are set, which `DelugeMurkOff` checks before undoing
            // them.
            _dMurk = true;
        }

        private float DelugeDeepShare
        {
            // Zero while `_cOn` is set; otherwise the look times a smoothed depth share over 133 m
            // starting 10 m down. A `Depth` of 76.5 feeds 0.5 into `Smooth`.
            get { return !_cOn ? _delugeLook * FinalAscentExitLip.Smooth(
                (Depth - 10f) / 133f) : 0f; }
        }

        private float DelugeBed()
        {
            // No bed from the deluge while `_cOn` is set, while `CanyonBedMode` is nonzero, with
            // no look, or while the water is muted.
            if (_cOn || FinalAscentFlood.CanyonBedMode != 0 || _delugeLook <= 0f || WaterMuted)
            {
                return 0f;
            }
            // Loudness ramps over 79.8 m of depth beyond the first 10 m. A `Depth` of 49.9 feeds
            // 0.5 into `Smooth` before the `Under` and look scaling.
            return FinalAscentFlood.NadirBedLoud * Under * _delugeLook * FinalAscentExitLip.Smooth(
                (Depth - 10f) / 79.8f);
        }

        private void DelugeMurkOff()
        {
            // Undoes only what `DelugeLook` set while `_dMurk` was true, so repeated calls cost
            // nothing. The band and shape globals are left as they are.
            if (!_dMurk)
            {
                return;
            }
            _dMurk = false;
            Shader.SetGlobalVector(FinalAscentFlood.MurkDepthId, Vector4.zero);
            _cFogShade = 1f;
        }

        // The deluge's rules: warmth takes the cold away bit by bit, a
        // chilling night is spared, and otherwise the water adds cold.
        private void Deluge()
        {
            // Outside the deluge the cold timer and the picked veil bags are dropped.
            if (!this.Deluging)
            {
                _dCold = 0f;
                _dBags.Clear();
                return;
            }
            // Looks for the nadir bed only while `_nadirSought` is false and the canyon bed mode
            // is 0.
            if (!_nadirSought && FinalAscentFlood.CanyonBedMode == 0)
            {
                this.FindNadirBed();
            }
            // Veils are drawn before the character checks, so they show even when the local
            // climber is dry, dead or absent.
            this.DelugeVeils();

            Character me = Character.localCharacter;
            // A missing, dead, skeleton or dry climber gets no cold, and the timer restarts so a
            // fresh dunk counts a full 3.52 s again.
            if (me == null || me.data == null || me.refs == null || me.refs.afflictions == null
                || me.data.dead || me.data.isSkeleton || !this.Wet(me.Center))
            {
                _dCold = 0f;
                return;
            }

            // The warmth scan walks every player, bag, campfire and item, so it runs at most twice
            // a second. Its result is logged only when it flips.
            if (Time.time >= _dScanAt)
            {
                _dScanAt = Time.time + 0.5f;
                bool was = _dWarm;
                _dWarm = FinalAscentFlood.Warmed(me, out _dWarmBy);
                if (_dWarm != was)
                {
                    Plugin.Detail(Tag + " Deluge: " + (_dWarm ? "warm (" + _dWarmBy + ")" : "cold water again") + ".");
                }
            }

            if (_dWarm)
            {
                _dCold = 0f;
                // While warmed, cold is reduced by `FloatCost` every 0.5 s, and only while some
                // cold is present.
                if (Time.time >= _dWarmAt)
                {
                    _dWarmAt = Time.time + 0.5f;
                    if (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) > 0f)
                    {
                        me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, FinalAscentFlood.FloatCost, false, false);
                    }
                }
                return;
            }
            // `NightChills` spares the water's cold and resets the timer.
            if (FinalAscentFlood.NightChills(me))
            {
                _dCold = 0f;
                return;
            }
            // Each 3.52 s of wet time adds 0.04 cold. Subtracting rather than zeroing keeps the
            // overflow: a frame that brings the timer to 3.6 leaves 0.08 toward the next tick.
            _dCold += Time.deltaTime;
            if (_dCold < 3.52f)
            {
                return;
            }
            _dCold -= 3.52f;
            // `OwnCold` is raised only around this one `AddStatus` call, and the `finally` lowers
            // it even if the call throws.
            FinalAscentFlood.OwnCold = true;
            try
            {
                FinalAscentWeatherApi.AddStatus(FinalAscentFlood.WaterKey, me.refs.afflictions,
                    CharacterAfflictions.STATUSTYPE.Cold, 0.04f);
            }
            finally
            {
                FinalAscentFlood.OwnCold = false;
            }
        }

        // Close to another living player, an unopened bag, a lit campfire or
        // a lit lantern: the water does not chill.
        private static bool Warmed(Character me, out string by)
        {
            // Checks run in order and the first match names the reason. Squared distances of 4, 9,
            // 36 and 9 mean 2 m to another living player, 3 m to an unopened bag, 6 m to a lit
            // campfire and 3 m to a lantern.
            Vector3 at = me.Center;
            foreach (Character c in PlayerHandler.GetAllPlayerCharacters())
            {
                if (c != null && c != me && c.data != null && !c.data.dead && (c.Center - at).sqrMagnitude < 4f)
                {
                    by = "cuddling";
                    return true;
                }
            }
            foreach (Luggage bag in Luggage.ALL_LUGGAGE)
            {
                if (bag != null && !bag.IsOpen && (bag.transform.position - at).sqrMagnitude < 9f)
                {
                    by = "luggage";
                    return true;
                }
            }
            List<Campfire> fires = Fires();
            for (int i = 0; i < fires.Count; i++)
            {
                Campfire f = fires[i];
                if (f != null && f.state == Campfire.FireState.Lit && (f.transform.position - at).sqrMagnitude < 36f)
                {
                    by = "campfire";
                    return true;
                }
            }
            // A lantern counts only when its light object is itself active.
            for (int i = Item.ALL_ITEMS.Count - 1; i >= 0; i--)
            {
                Item item = Item.ALL_ITEMS[i];
                Lantern lantern;
                if (item != null && (item.transform.position - at).sqrMagnitude < 9f
                    && item.TryGetComponent(out lantern) && lantern.lanternLight != null
                    && lantern.lanternLight.gameObject.activeSelf)
                {
                    by = "lantern";
                    return true;
                }
            }
            by = "";
            return false;
        }

        // The nearest unopened bags under the water each carry a glow and
        // two strips. Re-picked twice a second.
        private void DelugeVeils()
        {
            Camera eye = Eye();
            // Nothing is drawn without a camera or while the look is at or below `FoamFrozen`. The
            // picked list then stays as it was.
            if (eye == null || _delugeLook <= FinalAscentFlood.FoamFrozen)
            {
                return;
            }
            Vector3 cam = eye.transform.position;
            if (Time.time >= _dVeilAt)
            {
                _dVeilAt = Time.time + 0.5f;
                this.PickVeils(cam);
            }
            for (int i = 0; i < _dBags.Count; i++)
            {
                Luggage bag = _dBags[i];
                if (bag == null || bag.IsOpen)
                {
                    continue;
                }
                // The glow sits 0.3 m above the bag's pivot, the same point `PickVeils` tests for
                // wetness.
                Vector3 at = bag.transform.position + Vector3.up * 0.3f;
                float d = Vector3.Distance(at, cam);
                // Fade is full within 60 m and falls linearly to zero at 80 m, so d = 70 gives
                // 0.5. The flicker swings between 0.8 and 1.0, offset by slot index so bags don't
                // pulse together.
                float fade = _delugeLook * Mathf.Clamp01((80f - d) / 20f);
                float flick = 0.9f + 0.1f * Mathf.Sin(2.1f * Time.time + i);
                // Each bag owns three prop slots from `VeilProps`: the glow at 3i, one strip at
                // 3i+1, and the second strip at 3i+2, drawn only within 35 m. Twelve bags use 36
                // slots.
                this.CanyonGlow(FinalAscentFlood.VeilProps + 3 * i, at, 2.6f,
                    0.8f * fade * flick, cam, FinalAscentFlood.SpringHalo);
                this.SpringStrip(FinalAscentFlood.VeilProps + 3 * i + 1, true, at,
                    1.6f * fade * flick, cam);
                if (d < 35f)
                {
                    this.SpringStrip(FinalAscentFlood.VeilProps + 3 * i + 2, false, at,
                        0.9f * fade, cam);
                }
            }
        }

        /// <summary>
        /// Keeps unopened, active bags whose veil point is wet and within 80 m (6400 squared),
        /// sorted nearest first, and caps the list at 12. `VeilPick` is shared static scratch and
        /// is emptied before and after use.
        /// </summary>
        private void PickVeils(Vector3 cam)
        {
            _dBags.Clear();
            FinalAscentFlood.VeilPick.Clear();
            foreach (Luggage bag in Luggage.ALL_LUGGAGE)
            {
                if (bag == null || bag.IsOpen || !bag.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Vector3 at = bag.transform.position + Vector3.up * 0.3f;
                float d2 = (at - cam).sqrMagnitude;
                if (d2 >= 6400f || !this.Wet(at))
                {
                    continue;
                }
                FinalAscentFlood.VeilPick.Add(new KeyValuePair<float, Luggage>(d2, bag));
            }
            FinalAscentFlood.VeilPick.Sort((System.Comparison<KeyValuePair<float, Luggage>>)(
                (a, b) => a.Key.CompareTo(b.Key)));
            for (int i = 0; i < FinalAscentFlood.VeilPick.Count
                && i < 12; i++)
            {
                _dBags.Add(FinalAscentFlood.VeilPick[i].Value);
            }
            FinalAscentFlood.VeilPick.Clear();
        }

        private void DelugeReset()
        {
            // Puts the deluge back to no look, no cold and no veils. The bed sound is silenced and
            // stopped only when the tide is off, the same condition under which `DelugeLook`
            // drives it.
            _delugeLook = 0f;
            _dCold = 0f;
            _dWarm = false;
            _dBags.Clear();
            this.DelugeMurkOff();
            if (!_tideOn && _cBed != null)
            {
                _cBed.volume = 0f;
                _cBed.Stop();
            }
        }

        /// <summary>
        /// True when the running weather water belongs to the downpour; `Foreign` is the opposite
        /// case, the flood's own water running.
        /// </summary>
        internal static bool Driven { get { return _instance != null && _instance._weather && _instance._driven; } }

        internal static bool Foreign { get { return _instance != null && _instance._weather && !_instance._driven; } }

        /// <summary>
        /// Under the downpour, drowning and cold are credited to `FinalAscentFierce.Of("rain")`;
        /// otherwise to `Key` and `WaterKey`. `DeedKey` always follows `ColdKey`.
        /// </summary>
        internal static string DrownKey { get { return Driven ? FinalAscentFierce.Of("rain") : Key; } }

        internal static string ColdKey { get { return Driven ? FinalAscentFierce.Of("rain") : WaterKey; } }

        internal static string DeedKey { get { return ColdKey; } }

        // The downpour's API: the water stands at the given level and rises
        // toward top. False while the flood's own water is in play.
        internal static bool Drive(float level, Vector3 center, float top)
        {
            // The first call creates a host object kept across scene loads, so the downpour can
            // drive water before the flood exists.
            if (_instance == null)
            {
                var go = new GameObject("FA_Flood");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentFlood>();
            }
            var it = _instance;
            // Read as (own water running and not driven) or a begin pending. Either case refuses
            // control.
            if (it._weather && !it._driven || it._pendingBegin)
            {
                return false;
            }
            // The level is taken on every call. Only the first call begins. Later calls move `_to`
            // only when the top shifts by more than 0.5 m.
            it._drivenLevel = level;
            if (!it._weather)
            {
                it.DriveBegin(level, center, top);
            }
            else if (Mathf.Abs(it._to - top) > 0.5f)
            {
                it._to = top;
            }
            return true;
        }

        internal static void Undrive()
        {
            var it = _instance;
            // Only driven water is released. With the tide on it ends as weather; otherwise it is
            // cleared outright.
            if (it == null || !it._weather || !it._driven)
            {
                return;
            }
            if (it._tideOn)
            {
                it.EndWeather();
            }
            else
            {
                it.Clear();
            }
            Plugin.Log.LogInfo(FinalAscentFlood.Tag + " Downpour water released.");
        }

        private void DriveBegin(float level, Vector3 center, float top)
        {
            // Starts fully grown at the given level with no lead time or drain, resting 20 m below
            // the level. In tide-only mode air is capped at `AirMax`.
            bool air = FinalAscentFlood.TideOnly;
            _driven = true;
            _pendingBegin = false;
            _swell = false;
            _clipOn = false;
            _grown = 1f;
            _center = new Vector3(center.x, level, center.z);
            _from = level;
            _to = top;
            _rest = level - 20f;
            _level = level;
            _k = 1f;
            _begunAt = Time.time;
            _startedAt = Time.time;
            _leadFor = 0f;
            _draining = false;
            _active = true;
            _weather = true;
            if (air)
            {
                _air = Mathf.Min(_air, FinalAscentFlood.AirMax);
            }
            // The active scene handle is recorded alongside the other state.
            _scene = (int)SceneManager.GetActiveScene().handle;
            // A `_goalAt` of `float.MaxValue` lies beyond any reachable `Time.time`.
            _goalAt = float.MaxValue;
            // All state is assigned before loading, building, slowing and hiding the vanilla
            // water.
            Load();
            this.Build();
            this.Slowness();
            this.HideVanilla();
            Plugin.Log.LogInfo(string.Format("{0} Downpour water stands at {1:0} (rises toward {2:0}), silent.",
                FinalAscentFlood.Tag, level, top));
        }

        // The goal the water is aiming for now, without beginning anything —
        // false with no campfire.
        internal static bool GoalNow(out float goal, out Vector3 aim, out string why)
        {
            // Uses the plain `Goal`, not `GoalFor`, so the deluge's 200 m offsets are not applied
            // here.
            Campfire fire = Target();
            if (fire == null)
            {
                goal = 0f;
                aim = Vector3.zero;
                why = "no campfire";
                return false;
            }
            aim = Aim(fire);
            goal = Goal(fire, aim, out why);
            return true;
        }

        // The highest water surface below under that overlaps the area and
        // is at least wide across — our own water excluded.
        internal static float SeaIn(Bounds area, float under, float wide)
        {
            // Scans every mesh renderer in the scene on each call. Starts at `float.MinValue`,
            // which is also the result when nothing qualifies.
            float top = float.MinValue;
            MeshRenderer[] meshes = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshRenderer mr = meshes[i];
                Material mat = mr != null && mr.enabled ? mr.sharedMaterial : null;
                if (mat == null || !FinalAscentFlood.IsWater(mat.shader))
                {
                    continue;
                }
                // Renderers under the flood's own object are skipped.
                if (_instance != null && mr.transform.IsChildOf(_instance.transform))
                {
                    continue;
                }
                Bounds box = mr.bounds;
                // Keeps water at least `wide` across in both x and z, topping out at or below
                // `under`, and higher than the best found so far. On equal heights the first one
                // found stays.
                if (box.size.x < wide || box.size.z < wide || box.max.y > under || box.max.y <= top)
                {
                    continue;
                }
                // Overlap is tested in x and z only; the area's height is ignored.
                if (box.max.x < area.min.x || box.min.x > area.max.x
                    || box.max.z < area.min.z || box.min.z > area.max.z)
                {
                    continue;
                }
                top = box.max.y;
            }
            return top;
        }

        // The level the running water is holding right now — NaN without water.
        internal static float WeatherLevel
        {
            // NaN when the flood doesn't exist or no weather water is running.
            get { return _instance != null && _instance._weather ? _instance._level : float.NaN; }
        }

        // Air pockets are kept per place; the merged list is what the
        // checks below see.
        internal static void SetAirPockets(int place, List<Vector4> pockets)
        {
            // Binds the scene first, so pockets from a previous scene are dropped before this
            // place's set is stored.
            FinalAscentFlood.BindPocketScene();
            if (pockets == null || pockets.Count == 0)
            {
                FinalAscentFlood.PocketsByPlace.Remove(place);
            }
            else
            {
                // Stored as a copy, so later changes to the caller's list don't reach the pool.
                // Each `Vector4` is read as centre x, floor y, centre z, radius w.
                FinalAscentFlood.PocketsByPlace[place] = new List<Vector4>(pockets);
            }
            FinalAscentFlood.FlattenPockets();
            Plugin.Log?.LogInfo(string.Format("{0} Air pockets: chain place {1} has {2}, {3} in all.",
                FinalAscentFlood.Tag, place, pockets != null ? pockets.Count : 0, FinalAscentFlood._pockets.Length));
        }

        internal static void ClearAirPockets(int place)
        {
            FinalAscentFlood.BindPocketScene();
            // The flat array is rebuilt only when something was actually removed.
            if (FinalAscentFlood.PocketsByPlace.Remove(place))
            {
                FinalAscentFlood.FlattenPockets();
            }
        }

        // A new scene handle empties the pool.
        private static void BindPocketScene()
        {
            int scene = FinalAscentFlood.SceneNow();
            // -2 means not yet bound. A different handle clears the pool, but only if it holds
            // anything.
            if (FinalAscentFlood._pocketScene != -2 && FinalAscentFlood._pocketScene != scene
                && FinalAscentFlood.PocketsByPlace.Count > 0)
            {
                FinalAscentFlood.PocketsByPlace.Clear();
                FinalAscentFlood.FlattenPockets();
            }
            FinalAscentFlood._pocketScene = scene;
        }

        internal static bool InAirPocket(Vector3 point)
        {
            foreach (Vector4 p in FinalAscentFlood._pockets)
            {
                float rx = point.x - p.x, rz = point.z - p.z;
                float up = point.y - p.y;
                // A pocket is a cylinder of radius w standing from its floor up to
                // `PocketRoof(w)`. A radius-3 pocket with its floor at 100 contains y 103.5 but
                // not y 104.5.
                if (rx * rx + rz * rz <= p.w * p.w && up >= 0f && up <= FinalAscentFlood.PocketRoof(p.w))
                {
                    return true;
                }
            }
            return false;
        }

        // -2 when the active scene cannot be read.
        private static int SceneNow()
        {
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                return (int)scene.handle;
            }
            catch (Exception)
            {
            }
            return -2;
        }

        private static float PocketRoof(float radius)
        {
            // Small pockets still get a 4 m tall roof.
            return Mathf.Max(radius, 4f);
        }

        private static void FlattenPockets()
        {
            // Rebuilds the whole array and swaps it in, so readers looping over `_pockets` keep
            // the array they started with.
            List<Vector4> flat = new List<Vector4>();
            foreach (List<Vector4> list in FinalAscentFlood.PocketsByPlace.Values)
            {
                flat.AddRange(list);
            }
            FinalAscentFlood._pockets = flat.ToArray();
        }

        // The water level at a point: the open level, lowered to a pocket's
        // floor inside it and blended toward it at the pocket's mouth.
        private static float PocketSurface(Vector3 at, float open, bool hard = false)
        {
            Vector4[] pockets = FinalAscentFlood._pockets;
            // The lowest surface over all matching pockets wins.
            float surface = open;
            for (int i = 0; i < pockets.Length; i++)
            {
                Vector4 p = pockets[i];
                if (open <= p.y)
                {
                    continue; // the pocket lies above the water
                }
                float rx = at.x - p.x, rz = at.z - p.z;
                if (rx * rx + rz * rz > p.w * p.w)
                {
                    continue; // horizontally out of reach
                }
                float up = at.y - p.y;
                if (up > FinalAscentFlood.PocketRoof(p.w))
                {
                    continue; // above the pocket's roof
                }
                if (up >= 0f)
                {
                    surface = Mathf.Min(surface, p.y); // inside under the roof
                    continue;
                }
                // Below the floor, within `max(radius, 2)`, the surface blends from the floor back
                // to the open level. With open 120, floor 100 and radius 3, a point at y 99 gets
                // 106.67 (the floor when `hard`), and a point at y 96 keeps 120.
                float fade = Mathf.Max(p.w, 2f);
                if (-up < fade)
                {
                    surface = Mathf.Min(surface,
                        hard ? p.y : Mathf.Lerp(p.y, open, -up / fade));
                }
            }
            return surface;
        }

        private static void CheckPocketScene()
        {
            // Nothing to check while the pool is empty.
            if (FinalAscentFlood._pockets.Length == 0)
            {
                return;
            }
            int scene = (int)SceneManager.GetActiveScene().handle;
            // An unbound pool adopts the current scene.
            if (FinalAscentFlood._pocketScene == -2)
            {
                FinalAscentFlood._pocketScene = scene;
                return;
            }
            // On a scene change the pool is emptied and left unbound (-2), so the next bind takes
            // the new handle.
            if (FinalAscentFlood._pocketScene != scene)
            {
                FinalAscentFlood.PocketsByPlace.Clear();
                FinalAscentFlood._pockets = new Vector4[0];
                FinalAscentFlood._pocketScene = -2;
                Plugin.Log.LogInfo(FinalAscentFlood.Tag + " Air pockets: dropped those of the previous scene.");
            }
        }

        // The canyon's anglers: each lurks at its home, strikes at a wet
        // climber in reach, flees, hides and returns, and is drawn with its
        // lure's halo and light.
        private void Anglers(FinalAscentShoreFlat.Layout lay, Vector3 o)
        {
            // Rebuilt whenever the drawn place changes. Each angler's key combines the place with
            // its index.
            if (_anglerOf != _drawPlace)
            {
                this.ResetAnglers(false);
                _anglerOf = _drawPlace;
                foreach (FinalAscentShoreFlat.CanyonAngler a in FinalAscentShoreFlat.CanyonAnglersOf(lay))
                {
                    _anglers.Add(new FinalAscentFlood.Angler { Home = a, Key = FinalAscentShoreFlat.AnglerKeyOf(_drawPlace, a.Index) });
                }
                Plugin.Log.LogInfo(string.Format("{0} Canyon anglers: chain place {1}, {2} lurking (bite {3:0.00}, back after {4:0} s).",
                    FinalAscentFlood.Tag, _drawPlace, _anglers.Count, 0.15f, 900f));
            }
            Camera eye = Eye();
            if (_anglers.Count == 0 || eye == null)
            {
                this.AnglerLightsOff(0);
                return;
            }
            // `now` is the weather cycle's raw time and is compared with the recorded gone times.
            // Tool, read and send run once a second or when a reset is asked for.
            double now = FinalAscentWeatherCycle.Raw();
            if (Time.time >= _anglerReadAt || _anglerAskReset)
            {
                _anglerReadAt = Time.time + 1f;
                this.AnglerTool(now, eye);
                this.AnglerRead(now);
                AnglerSend();
            }
            // `FishClock` drives poses and animation phases, separately from `now`.
            double at = FishClock();
            Vector3 camera = eye.transform.position;
            Character one = Character.localCharacter;
            // A strike needs a climber who can be bitten and whose head is under water.
            bool canBite = FinalAscentFlood.AnglerCan(one) && this.Wet(one.Head);
            if (_anglerAskBite || _anglerAskFront)
            {
                this.AnglerTool(now, eye);
            }
            if (_anglerLook == null && _seaLifeShader != null)
            {
                _anglerLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, FinalAscentFlood.Tag);
                _anglerLook.name = "FA_Anglers";
                _anglerBatch = new FinalAscentAnglerLook.Batch();
            }
            if (_anglerBatch != null)
            {
                _anglerBatch.Clear();
            }
            int lights = 0;
            int halos = 0;
            foreach (FinalAscentFlood.Angler a in _anglers)
            {
                // An angler stays away for 900 units of `now` after it left, and a gone time up to
                // 60 ahead of `now` still counts. Gone at 1000 means away at 1500, but back by
                // 1950.
                bool away = _anglerGone.TryGetValue(a.Key, out int gone) && now - gone < 900d && now - gone > -60d;
                Vector3 homePos, homeFwd;
                FinalAscentShoreFlat.AnglerPose(a.Home, at, out homePos, out homeFwd);
                Vector3 pos = o + homePos;
                // While a front override lasts, its pose replaces the home pose.
                if (a.FrontUntil > Time.time)
                {
                    pos = a.Front;
                    homeFwd = a.FrontFwd;
                }
                // Active when any living character is within 40 m of home, or while a front
                // override lasts.
                a.Active = FinalAscentFlood.AnglerNear(o + a.Home.Home, 40f) || a.FrontUntil > Time.time;
                switch (a.Step)
                {
                    // Step 0 lurks at its home pose. It flees toward the nearest living character
                    // when away, otherwise it strikes if the climber's head falls in its bite.
                    case 0:
                        a.Pos = pos;
                        a.Fwd = homeFwd;
                        if (away)
                        {
                            this.AnglerFleeFrom(a, lay, o, FinalAscentFlood.NearLiving(a.Pos));
                        }
                        else if (canBite && a.Active)
                        {
                            Vector3 mouth = FinalAscentShoreFlat.AnglerPoint(a.Pos, a.Fwd, 1.8f, FinalAscentShoreFlat.AnglerMouthAt);
                            Vector3 lure = FinalAscentShoreFlat.AnglerLure(a.Pos, a.Fwd, 1.8f, FinalAscentShoreFlat.AnglerStalkDir(a.Fwd, a.Home.Seed, at));
                            if (FinalAscentShoreFlat.AnglerBites(mouth, lure, a.Fwd, one.Head))
                            {
                                this.AnglerStrike(a, one);
                            }
                        }
                        break;
                    // Steps 1 and 2 are the bite itself.
                    case 1:
                    case 2:
                        this.AnglerBiteStep(a, one, lay, o);
                        break;
                    case 3:
                        // Step 3 glides from `From` to `To` over 2.5 s with ease-out and fades out
                        // over the last 65 %. At t 0.5 it is 75 % along and about 0.86 visible.
                        // After that it hides in step 4.
                        float t = Mathf.Clamp01((Time.time - a.Mark) / 2.5f);
                        float ease = 1f - (1f - t) * (1f - t);
                        a.Pos = Vector3.Lerp(a.From, a.To, ease);
                        Vector3 stride = a.To - a.From;
                        a.Fwd = stride.sqrMagnitude > 0.0001f ? stride.normalized : a.Fwd;
                        a.Show = 1f - Mathf.SmoothStep(0f, 1f, (t - 0.35f) / 0.65f);
                        if (t >= 1f)
                        {
                            a.Step = 4;
                            a.Show = 0f;
                        }
                        break;
                    case 4:
                        a.Show = 0f;
                        // A hidden angler returns once it is no longer away and no living
                        // character is within 12 m of its home.
                        if (!away && FinalAscentFlood.AnglerNearest(o + a.Home.Home) > 12f)
                        {
                            a.Step = 5;
                            a.Mark = Time.time;
                            Plugin.Log.LogInfo(string.Format("{0} Canyon anglers: angler {1} is back.", FinalAscentFlood.Tag, a.Key));
                        }
                        break;
                    case 5:
                        a.Pos = pos;
                        a.Fwd = homeFwd;
                        // Step 5 fades in over 3 s. It drops back to hidden if it becomes away
                        // again, and lurks once fully shown.
                        a.Show = Mathf.SmoothStep(0f, 1f, (Time.time - a.Mark) / 3f);
                        if (away)
                        {
                            a.Step = 4;
                        }
                        else if (a.Show >= 1f)
                        {
                            a.Step = 0;
                        }
                        break;
                }
                // Near-invisible anglers, ones beyond 70 m of the camera, or a missing batch get
                // no body, halo or light this frame.
                if (a.Show <= FinalAscentFlood.FoamFrozen || (a.Pos - camera).sqrMagnitude > 4900f || _anglerBatch == null)
                {
                    continue;
                }
                float scale = 1.8f * a.Show;
                Vector3 stalkDir = FinalAscentShoreFlat.AnglerStalkDir(a.Fwd, a.Home.Seed, a.Active ? at : 0.0);
                FinalAscentAnglerLook.Kind kind = a.Step == 1 || a.Step == 2 ? FinalAscentAnglerLook.Kind.Strike : FinalAscentAnglerLook.Kind.Fish;
                // Animation runs fastest while fleeing, quicker when active, slowest idle; the
                // phase is offset by the angler's index.
                float rate = a.Step == 3 ? 7f : (a.Active ? 1.4f : 0.8f);
                double phase = at * rate + a.Home.Index;
                _anglerBatch.Add(kind, a.Pos, scale, a.Fwd, FinalAscentShoreFlat.Wrap(phase), Color.white, a.Step == 3 ? 1f : 0.6f);
                _anglerBatch.Add(FinalAscentAnglerLook.Kind.Stalk, FinalAscentShoreFlat.AnglerPoint(a.Pos, a.Fwd, scale, FinalAscentShoreFlat.AnglerStalkAt), scale, stalkDir, 0f, Color.white, 0f);
                Vector3 glowStrike = FinalAscentShoreFlat.AnglerLure(a.Pos, a.Fwd, scale, stalkDir);
                // Lure brightness is higher when active and flickers by up to 15 %, scaled by
                // visibility.
                float lit = (a.Active ? 0.85f : 0.35f) * (0.85f + 0.15f * Mathf.Sin((float)(at * 3.1) + a.Home.Index)) * a.Show;
                this.AnglerHalo(halos++, glowStrike, 0.9f * (0.9f + 0.1f * lit), lit, camera);
                // Point lights go only to active anglers that are not fleeing, up to the pool
                // size. The count used is passed to `AnglerLightsOff` afterwards.
                if (a.Active && lights < _anglerLights.Length && a.Step != 3)
                {
                    this.AnglerLightAt(lights++, glowStrike, lit);
                }
            }
            this.AnglerLightsOff(lights);
            if (_anglerBatch != null && _anglerBatch.Total > 0)
            {
                FinalAscentSeaLife.Light(_anglerLook, FinalAscentFlood.Lit(), FinalAscentFlood.DelugeBandFar);
                // Drawn with bounds of 150 m around the camera.
                _anglerBatch.Draw(eye, _anglerLook, new Bounds(camera, Vector3.one * 150f));
            }
        }

        // The bite's own conditions: a living climber, not resting or
        // balled up.
        private static bool AnglerCan(Character one)
        {
            // The bite needs a living climber with afflictions who is neither spared by resting
            // nor balled up.
            return FinalAscentFlood.Living(one) && one.refs.afflictions != null
                && !FinalAscentRestPause.Spares(one) && !FinalAscentBallBody.IsBall(one);
        }

        private static bool AnglerNear(Vector3 at, float reach)
        {
            return FinalAscentFlood.AnglerNearest(at) <= reach;
        }

        private static float AnglerNearest(Vector3 at)
        {
            // Positive infinity when no one is alive. Squared distances are compared and only the
            // best is rooted.
            float best = float.PositiveInfinity;
            foreach (Character c in Character.AllCharacters)
            {
                if (FinalAscentFlood.Living(c))
                {
                    best = Mathf.Min(best, (c.Center - at).sqrMagnitude);
                }
            }
            return Mathf.Sqrt(best);
        }

        private static Vector3 NearLiving(Vector3 at)
        {
            // With no living character the point itself is returned.
            Vector3 best = at;
            float range = float.PositiveInfinity;
            foreach (Character c in Character.AllCharacters)
            {
                if (!FinalAscentFlood.Living(c))
                {
                    continue;
                }
                if ((c.Center - at).sqrMagnitude < range)
                {
                    range = (c.Center - at).sqrMagnitude;
                    best = c.Center;
                }
            }
            return best;
        }

        private void AnglerStrike(FinalAscentFlood.Angler a, Character me)
        {
            // Step 1 begins the bite from the current position, marks the time and flags the
            // strike as the local climber's own.
            a.Step = 1;
            a.Mark = Time.time;
            a.Mine = true;
            a.From = a.Pos;
            Plugin.Log.LogInfo(string.Format("{0} Canyon anglers: angler {1} snaps at the own scout ({2:0.0} u).",
                FinalAscentFlood.Tag, a.Key, Vector3.Distance(me.Head, a.Pos)));
        }
    }
}
