using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A session effect: cactus balls shower down around the living players,
    /// 3 a second per field by default, and cacti sprout nearby (not in the
    /// airport). Balls that lie still or grow old shrink away. Masters only.
    /// </summary>
    internal sealed class FinalAscentCactusRain : MonoBehaviour
    {
        const string Tag = "[FinalAscent]";
        internal const string Key = "cactusrain";
        internal const string Badge = "FA_CactusRain";
        const float PerSecond = 3f;
        const int MostBalls = 48;      // the scene holds no more at once
        const float Around = 20f;      // casts out from a sampled field
        const float Clear = 4f;        // no ball may spawn this close to a player
        const float HighLeast = 45f;   // height above the field:
        const float HighMost = 60f;    //  balls spread along the fall
        const float OverGround = 35f;  // at least this far above the ground under the spot
        const float ScorpionChance = 0.02f;
        const float BerryChance = 0.01f;
        const float BallsRelaxed = 0.6f;
        const float BallsHard = 1.3f;
        const float BallsNightmare = 2f;
        const float DynamiteChance = 0.05f; // impossible: a rare dynamite among the balls
        const float CactiNightmare = 1.5f; // nightmare sprouts faster
        const float StillSeconds = 3f; // lying this long: vanish
        const float StillSpeed = 0.25f;
        const float SproutLeast = 0.5f;   // seconds between cactus sprouts;
        const float SproutMost = 1.25f;   // a new cactus every 0.5–1.25 s
        const float SproutLeastRelaxed = 0.34f; // relaxed: every 0.34–0.85 s
        const float SproutMostRelaxed = 0.85f;
        const float SproutLeastExtreme = 1f; // extreme-tier sprouts slow down
        const float SproutMostExtreme = 2.5f;
        static FinalAscentCactusRain _instance;
        internal static bool Wanted;
        static bool _extreme; // the tier the current run got at its start
        static ApoLevel _level;
        float _owed;
        float _nextSprout;

        internal static void Run(bool on)
        {
            bool wasOn = Wanted;
            // The holder is made once and survives scene loads; later runs reuse it.
            if (on && _instance == null)
            {
                var holder = new GameObject(Badge);
                DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<FinalAscentCactusRain>();
            }
            Wanted = on;
            FinalAscentCactusNoon.Wanted = on;
            if (on)
            {
                // The tier is recorded at the start; the end of the run uses this one, not the
                // tier at that time.
                _extreme = FinalAscentWeather.RunsExtreme(Key);
                if (_extreme) FinalAscentHighNoon.Install();
                _level = FinalAscentFierce.LevelOf(Key);
                FinalAscentCactusStock.Warm();
                _instance._owed = 0f;
                _instance._nextSprout = SproutDue();
                FinalAscentCactusNoon.Hurry = false;
                FinalAscentBallMode.RainStarted();
                if (FinalAscentPlace.AtAirport())
                    Plugin.Log.LogInfo(Tag + " Cactus Rain in the airport: balls fall under the roof; no cacti (no natural ground) and no ball phase afterwards.");
                else if (FinalAscentBallMode.Whole)
                    Plugin.Log.LogInfo(Tag + " Cactus Rain in Cactus Ball mode: balls and cacti fall, nothing sticks to the rolling players.");
                return;
            }
            // Only an on-to-off change reports the end, so repeated Run(false) calls do nothing.
            if (wasOn)
            {
                // Skipping is read before RainEnded is called.
                bool skipping = FinalAscentBallMode.Skipping;
                double swap = FinalAscentBallMode.RainEnded();
                if (_extreme)
                    FinalAscentHighNoon.RainEnded(swap, skipping, _level);
                _extreme = false;
            }
        }

        /// <summary>
        /// Seconds until the next sprout: a "cacti" setting draws from its
        /// own count up to 2.5 times it (none at zero); otherwise Relaxed
        /// draws 0.34–0.85 s, Extreme and Impossible 1–2.5 s (quicker by
        /// <see cref="CactiNightmare"/> at nightmare), the rest 0.5–1.25 s.
        /// </summary>
        static float Pace()
        {
            if (FinalAscentWeatherApi.Has(Key, "cacti"))
            {
                float n = FinalAscentWeatherApi.F(Key, "cacti", SproutLeast);
                // With a "cacti" setting n, a sprout comes every n to 2.5n seconds (n = 2 gives
                // 2–5 s); zero or less means no sprouts.
                return n <= 0f ? float.PositiveInfinity : UnityEngine.Random.Range(n, SproutMostExtreme * n);
            }
            if (FinalAscentWeatherApi.Level(Key) == ApoLevel.Relaxed)
                return UnityEngine.Random.Range(SproutLeastRelaxed, SproutMostRelaxed);
            // At nightmare the Extreme/Impossible draw of 1–2.5 s is divided by 1.5, giving about
            // 0.67–1.67 s.
            return FinalAscentWeatherApi.Level(Key) is not (ApoLevel.Extreme or ApoLevel.Impossible)
                ? UnityEngine.Random.Range(SproutLeast, SproutMost)
                : UnityEngine.Random.Range(SproutLeastExtreme, SproutMostExtreme)
                    / (FinalAscentWeatherApi.Nightmare(Key) ? CactiNightmare : 1f);
        }

        static float SproutDue()
        {
            float pace = Pace();
            // With no sprouts the time is still checked again every second, so a later setting
            // change takes effect.
            return Time.time + (float.IsInfinity(pace) ? 1f : pace);
        }

        /// <summary>
        /// The drop rate against the default 3 a second: the "balls" setting
        /// if present, else the tier's own count
        /// (<see cref="FinalAscentWeatherApi.F"/>).
        /// </summary>
        static float Balls()
        {
            // The setting counts balls a second; dividing by PerSecond turns it into a multiplier.
            // With no setting at Extreme: 3 × 1.3 = 3.9, and 3.9 / 3 = 1.3.
            return FinalAscentWeatherApi.F(Key, "balls", PerSecond * BallsByTier()) / PerSecond;
        }

        /// <summary>
        /// The level's own count of cactus balls a second, over the current
        /// rain's tier.
        /// </summary>
        static float BallsByTier() => FinalAscentWeatherApi.Level(Key) switch
        {
            ApoLevel.Relaxed => BallsRelaxed,
            ApoLevel.Extreme => BallsHard,
            ApoLevel.Impossible => FinalAscentWeatherApi.Nightmare(Key) ? 2.6f : BallsHard,
            _ => 1f,
        };

        /// <summary>
        /// Buffers reused every frame.
        /// </summary>
        static readonly List<Character> UprightNow = new();
        static readonly List<Vector3> FieldsNow = new();
        void Update()
        {
            // The ticks run on every peer; only the master settles and drops.
            FinalAscentCactusStock.Tick();
            FinalAscentCacti.Flush();
            FinalAscentCacti.Step();
            FinalAscentCactusNoon.Tick();
            if (PhotonNetwork.IsMasterClient)
                Settle();
            if (Wanted && PhotonNetwork.IsMasterClient && !FinalAscentWeatherCalm.Now)
            {
                var upright = FinalAscentShroomRain.Living(UprightNow);
                // Backwards, so RemoveAt does not skip an entry.
                for (int i = upright.Count - 1; i >= 0; i--)
                    if (FinalAscentWeatherApi.Immune(upright[i], Key))
                        upright.RemoveAt(i);
                if (upright.Count != 0)
                {
                    var fields = FinalAscentShroomRain.Fields(upright, FieldsNow);
                    // Fractional balls carry over between frames. Two fields at the default rate
                    // owe 6 a second, about 0.1 per frame at 60 fps, so one ball falls about every
                    // 10 frames.
                    _owed += Time.deltaTime * PerSecond * Balls() * fields.Count;
                    while (_owed >= 1f)
                    {
                        _owed -= 1f;
                        Drop(fields[UnityEngine.Random.Range(0, fields.Count)], upright);
                    }
                    // While the cacti are busy the timer is not pushed back, so the sprout happens
                    // as soon as they are free.
                    if (Time.time >= _nextSprout && !FinalAscentCacti.Busy && !FinalAscentPlace.AtAirport())
                    {
                        float pace = Pace();
                        if (float.IsInfinity(pace))
                        {
                            _nextSprout = Time.time + 1f;
                            return;
                        }
                        _nextSprout = Time.time + pace;
                        FinalAscentCacti.Sprout(upright);
                    }
                }
            }
        }

        static void Drop(Vector3 field, List<Character> upright)
        {
            // Up to 6 tries for a spot clear of every player; if all fail, this owed ball is lost,
            // not retried.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                var spot = UnityEngine.Random.insideUnitCircle * Around;
                float x = field.x + spot.x;
                float z = field.z + spot.y;
                if (!Free(x, z, upright)) continue;
                // 45–60 m above the field.
                float high = field.y + UnityEngine.Random.Range(HighLeast, HighMost);
                if (FinalAscentPlace.AtAirport())
                    // under the roof: below the lowest ceiling over the spot
                    high = field.y + FinalAscentShroomRain.UnderRoof(
                        new Vector3(x, field.y, z), high - field.y);
                else if (Physics.Raycast(new Vector3(x, field.y + 120f, z), Vector3.down,
                    out var hit, 240f, HelperFunctions.terrainMapMask,
                    QueryTriggerInteraction.Ignore))
                    high = Mathf.Max(high, hit.point.y + OverGround);
                var at = new Vector3(x, high, z);
                // The cap is round(48 × max(1, Balls())), e.g. 62 at 1.3. Only registered rain
                // balls count toward it, not scorpions, berries or dynamite.
                if (FinalAscentRainBall.All.Count
                    >= Mathf.RoundToInt(MostBalls * Mathf.Max(1f, Balls())))
                    return; // the scene's holding
                // One roll: under 0.02 is a scorpion, under 0.03 a berry. With no MobManager, a
                // scorpion roll is also under 0.03 and falls through to the berry.
                float pick = UnityEngine.Random.value;
                try
                {
                    if (pick < ScorpionChance && MobManager.instance != null)
                    {
                        // a scorpion dropping among the spines, room-owned and tagged
                        PhotonNetwork.InstantiateRoomObject("0_Items/Scorpion",
                            at, UnityEngine.Random.rotation, 0, new object[] { Badge });
                        break;
                    }
                    if (pick < ScorpionChance + BerryChance)
                    {
                        PhotonNetwork.InstantiateItemRoom("Winterberry Yellow",
                            at, UnityEngine.Random.rotation, true);
                        break;
                    }
                    // Dynamite rolls a separate value, so at Impossible it takes 5% of the drops
                    // that were not scorpions or berries.
                    if (FinalAscentWeatherApi.Impossible(Key) && UnityEngine.Random.value
                        < DynamiteChance)
                    {
                        // the rarest fall: dynamite among the cactus balls at
                        // impossible, room-owned and tagged like the balls
                        var bundle = PhotonNetwork.InstantiateRoomObject(
                            "0_Items/Dynamite", at, UnityEngine.Random.rotation,
                            0, new object[] { Badge });
                        Plugin.Log.LogInfo(Tag + " Cactus Rain: dynamite drops "
                            + (bundle != null ? "" : "NOT (creation failed) ")
                            + "at " + FinalAscentBuilder.Fmt(at) + ".");
                        break;
                    }
                    // Sync goes off at once on the master's fresh ball, before it has any chance
                    // to fall.
                    FinalAscentRainBall.Hush(PhotonNetwork.InstantiateRoomObject(
                        "0_Items/CactusBall",
                        at, UnityEngine.Random.rotation, 0, new object[] { Badge }));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(Tag + " Cactus Rain: drop failed (" + e.Message + ").");
                }
                // One spawn per owed ball, even when it threw.
                return;
            }
        }

        static bool Free(float x, float z, List<Character> upright)
        {
            for (int i = 0; i < upright.Count; i++)
            {
                var p = upright[i].Center;
                // Squared horizontal distance, so height is ignored; the radius is 4 m.
                if ((p.x - x) * (p.x - x) + (p.z - z) * (p.z - z) < Clear * Clear)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Past <see cref="FinalAscentRainBall.MostAge"/> a loose ball is
        /// shrunk away; before that, one lying still for
        /// <see cref="StillSeconds"/> goes too. Shrinking balls are removed
        /// once gone, and each batch reaches the other peers in one RPC.
        /// </summary>
        static void Settle()
        {
            if (FinalAscentRainBall.All.Count == 0) return;
            List<int> away = null;
            var balls = FinalAscentRainBall.All; // removal changes the list; iterate backwards
            for (int i = balls.Count - 1; i >= 0; i--)
            {
                // Remove can shrink the list by more than one entry during the loop.
                if (i >= balls.Count) continue;
                var ball = balls[i];
                if (ball == null) continue;
                if (ball.Shrinking)
                {
                    if (Time.time >= ball.Gone) ball.Remove();
                }
                else if (Time.time - ball.Born >= FinalAscentRainBall.MostAge
                    && ball.View != null && ball.Loose())
                {
                    (away ??= new List<int>()).Add(ball.View.ViewID);
                    ball.Shrink();
                }
                else if (!ball.Lies(StillSpeed))
                {
                    // Any movement resets the count; a ball must lie for 3 seconds in a row.
                    ball.Still = 0f;
                }
                else
                {
                    ball.Still += Time.deltaTime;
                    // A ball without a view keeps counting but is never shrunk here.
                    if (ball.Still >= StillSeconds && ball.View != null)
                    {
                        (away ??= new List<int>()).Add(ball.View.ViewID);
                        ball.Shrink();
                    }
                }
            }
            if (away == null) return;
            // Local balls are already shrinking; without a room only the message to peers is
            // skipped.
            var batch = away.ToArray();
            if (!PhotonNetwork.InRoom) return;
            // The message goes through the local character's view; with no local character, peers
            // are not told.
            var anyone = Character.localCharacter;
            if (anyone != null && anyone.refs != null && anyone.refs.view != null)
                anyone.refs.view.RPC("RPC_FinalAscentBallsShrink", RpcTarget.Others, batch);
        }

        /// <summary>Every peer: turn the named balls to nothing (scale down, then leave).</summary>
        internal static void Shrink(int[] ids)
        {
            if (ids == null) return;
            for (int i = 0; i < ids.Length; i++)
            {
                var view = PhotonView.Find(ids[i]);
                var ball = view != null ? view.GetComponent<FinalAscentRainBall>() : null;
                if (ball != null)
                    ball.Shrink();
            }
        }
    }

    /// <summary>
    /// One cactus ball of the rain: it registers itself, lands without
    /// bouncing, stays out of physics sync while its owner lets it fall, and
    /// shrinks away (0.6 s) once told; the gate is
    /// <see cref="FinalAscentRainBall.Shrinking"/>.
    /// </summary>
    internal sealed class FinalAscentRainBall : MonoBehaviour
    {
        const float ShrinkSeconds = 0.6f;
        static PhysicsMaterial _dull;

        internal PhotonView View;
        internal float Still;
        internal bool Shrinking;
        internal float Gone;
        Item _item;
        Rigidbody _rig;
        StickyItemComponent _sticky;
        Vector3 _from;
        float _began;
        internal const float MostAge = 25f;
        const float FallMost = 4.5f;
        const float WaterSplash = 0.6f;
        const float SplashFall = 1f;
        bool _wet;
        internal static readonly List<FinalAscentRainBall> All = new();
        /// <summary>
        /// Null if the field cannot be found; every sync toggle is then skipped.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<ItemPhysicsSyncer, bool> SyncOn = SyncField();
        static HarmonyLib.AccessTools.FieldRef<ItemPhysicsSyncer, bool> SyncField()
        {
            try { return HarmonyLib.AccessTools.FieldRefAccess<ItemPhysicsSyncer, bool>("shouldSync"); }
            catch (Exception) { return null; }
        }

        // the owner's ball skips physics sync while it falls; the first
        // collision, or FallMost seconds, turns the sync back on
        ItemPhysicsSyncer _syncer;
        bool _quiet;
        internal float Born;

        void Awake()
        {
            View = GetComponentInParent<PhotonView>();
            _item = GetComponentInParent<Item>();
            _rig = _item != null && _item.rig != null ? _item.rig : GetComponentInParent<Rigidbody>();
            _sticky = GetComponentInParent<StickyItemComponent>();
            Born = Time.time;
            _syncer = SyncOn != null ? GetComponentInParent<ItemPhysicsSyncer>() : null;
            // Only the owner mutes sync. On other peers sync is forced on and the syncer reference
            // is dropped, so Land never touches it there.
            if (_syncer != null && View != null && View.IsMine)
            {
                // the owner's ball: no physics sync while it falls
                SyncOn(_syncer) = false;
                _quiet = true;
            }
            else if (_syncer != null)
            {
                SyncOn(_syncer) = true;
                _syncer = null;
            }
            Dull();
        }

        internal static void Hush(GameObject ball)
        {
            var syncer = ball != null && SyncOn != null ? ball.GetComponent<ItemPhysicsSyncer>() : null;
            if (syncer != null) SyncOn(syncer) = false;
        }

        void OnCollisionEnter() => Land();

        void Land()
        {
            if (!_quiet) return;
            _quiet = false;
            if (_syncer == null) return;
            SyncOn(_syncer) = true;
            // Forced sync for 3 frames.
            _syncer.ForceSyncForFrames(3); // the first lie seats on every peer
        }

        void OnEnable()
        {
            // Re-enabling must not add the ball twice.
            if (!All.Contains(this))
                All.Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// No bounce and moderate friction: pieces landing on pieces lie.
        /// Only the solid colliders get the material.
        /// </summary>
        void Dull()
        {
            // One material shared by all balls. Minimum bounce combine means zero bounce wins
            // against any surface.
            if (_dull == null)
                _dull = new PhysicsMaterial("FA_CactusRainBall")
                {
                    bounciness = 0f, dynamicFriction = 0.6f, staticFriction = 0.6f,
                    bounceCombine = PhysicsMaterialCombine.Minimum,
                    frictionCombine = PhysicsMaterialCombine.Average,
                };
            // Inactive children are included, so colliders switched on later also lie dull.
            foreach (var col in GetComponentsInChildren<Collider>(true))
                if (col != null && !col.isTrigger) col.sharedMaterial = _dull;
        }

        internal bool Lies(float slowest)
        {
            if (_item == null || _rig == null || !gameObject.activeInHierarchy) return false;
            if (!Loose()) return false;
            // A sleeping body counts as lying; otherwise the speed must stay under slowest (0.25
            // gives a squared limit of 0.0625).
            return _rig.IsSleeping() || _rig.linearVelocity.sqrMagnitude < slowest * slowest;
        }

        internal bool Loose()
        {
            return _item != null && _rig != null && gameObject.activeInHierarchy
                && _item.itemState == ItemState.Ground && _item.holderCharacter == null
                && !_rig.isKinematic
                && (_sticky == null || _sticky.stuckToCharacter == null);
        }

        internal void Shrink()
        {
            // A second call, e.g. from the RPC as well as locally, keeps the first start time.
            if (Shrinking) return;
            Shrinking = true;
            _began = Time.time;
            // Removal comes 0.1 s after the 0.6 s shrink ends.
            Gone = _began + ShrinkSeconds + 0.1f;
            _from = transform.localScale;
            if (_item != null)
            {
                _item.blockInteraction = true; // no pickup mid-shrink
                if (_item.colliders != null)
                    foreach (var col in _item.colliders)
                        if (col != null) col.enabled = false; // no stick mid-shrink
            }
            if (_rig != null)
                _rig.isKinematic = true; // it lies still, whatever shoved it away
        }

        float _lastY = float.NaN;
        void Update()
        {
            var pos = transform.position;
            // Vertical speed in m/s; the first frame reads 0, and the time step has a floor of 1
            // ms so it never divides by zero.
            float descent = float.IsNaN(_lastY) ? 0f : (pos.y - _lastY) / Mathf.Max(Time.deltaTime, 1e-3f);
            _lastY = pos.y;
            bool covered = FinalAscentFlood.Covers(pos);
            // A splash only on entering the water while falling faster than 1 m/s, never each
            // frame it stays covered.
            if (covered && !_wet && !Shrinking && descent < -1f
                && (_item == null || _item.itemState == ItemState.Ground)
                && (_sticky == null || _sticky.stuckToCharacter == null))
                FinalAscentFlood.Plunge(pos, WaterSplash);
            _wet = covered;
            // If the ball never collides, sync returns after 4.5 s anyway.
            if (_quiet && Time.time - Born >= FallMost) Land();
            if (!Shrinking) return;
            float t = Mathf.Clamp01((Time.time - _began) / ShrinkSeconds);
            // The scale never reaches zero (floor 0.001); the smooth curve puts the ball at half
            // size halfway through.
            transform.localScale = _from * Mathf.Max(0.001f, 1f - Mathf.SmoothStep(0f, 1f, t));
        }

        internal void Remove()
        {
            All.Remove(this);
            try
            {
                // A networked ball is destroyed for everyone only by the master; a failed network
                // destroy falls back to a local one.
                if (View != null && PhotonNetwork.IsMasterClient)
                    PhotonNetwork.Destroy(View);
                else
                    Destroy(gameObject); // offline: nothing to sync
            }
            catch (Exception) { Destroy(gameObject); }
        }
    }
}
