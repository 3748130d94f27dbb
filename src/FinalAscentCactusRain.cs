using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Cactus Rain weather. On the host, cactus balls fall from high above the fields
    // around the living players. Now and then the drop is a scorpion, a Winterberry
    // Yellow or, at the Impossible level, a dynamite instead. From time to time cacti
    // sprout near the players. In the airport balls fall under the roof and no cacti
    // sprout. Rain balls are tagged in their instantiation data; once they have settled
    // or grown too old, the host shrinks and removes them.
    internal sealed class FinalAscentCactusRain : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// The weather key used for every card, level, immunity and deed lookup of this rain.
        /// </summary>
        internal const string Key = "cactusrain";
        /// <summary>
        /// Doubles as the host object's name and as the tag in instantiation data that marks rain
        /// balls on every client.
        /// </summary>
        internal const string Badge = "FA_CactusRain";

        private const float PerSecond = 3f;
        private const int MostBalls = 48;
        private const float Around = 20f;    // around a player
        private const float Clear = 4f;      // landings around other players
        private const float HighLeast = 45f; // new balls start at least this high above a player...
        private const float HighMost = 60f;  // ...up to this
        // ...and at least this high above the terrain below the start point.
        private const float OverGround = 35f;
        // Of every 100 drops: about 2 scorpions, 1 Winterberry Yellow, the rest cactus balls.
        private const float ScorpionChance = 0.02f;
        /// <summary>
        /// Only the scorpion chance is compared directly; the berry band is the hard-coded 0.03 in
        /// Drop, so changing this value alone shifts nothing.
        /// </summary>
        private const float BerryChance = 0.01f;
        // Ball rate multipliers per level.
        private const float BallsRelaxed = 0.6f;
        private const float BallsHard = 1.3f;
        private const float BallsNightmare = 2f;
        /// <summary>
        /// Rolled separately, only after the scorpion and berry bands miss, and only at the
        /// Impossible level.
        /// </summary>
        private const float DynamiteChance = 0.05f;
        private const float CactiNightmare = 1.5f;
        // A ball that lies below StillSpeed for StillSeconds has settled.
        private const float StillSeconds = 3f;
        private const float StillSpeed = 0.25f;
        // Cactus sprout pace ranges per level.
        private const float SproutLeast = 0.5f;
        private const float SproutMost = 1.25f;
        private const float SproutLeastRelaxed = 0.34f;
        private const float SproutMostRelaxed = 0.85f;
        private const float SproutLeastExtreme = 1f;
        private const float SproutMostExtreme = 2.5f;

        private static FinalAscentCactusRain _instance;
        internal static bool Wanted;
        private float _owed;
        private float _nextSprout;

        internal static void Run(bool on)
        {
            // Kept from before the change so RainEnded fires only when the rain really was
            // running.
            bool was = Wanted;
            if (on && _instance == null)
            {
                GameObject go = new GameObject(Badge);
                // The host object outlives scene loads, so one instance serves every level.
                Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentCactusRain>();
            }

            Wanted = on;
            FinalAscentCactusNoon.Wanted = on;
            if (on)
            {
                FinalAscentCactusStock.Warm();
                // A restart drops any fractional ball debt and schedules the first sprout afresh.
                _instance._owed = 0f;
                _instance._nextSprout = SproutDue();
                FinalAscentCactusNoon.Hurry = false;
                FinalAscentBallMode.RainStarted();
                if (FinalAscentPlace.AtAirport())
                {
                    Plugin.Log.LogInfo(Tag
                        + " Cactus Rain in the airport: balls fall under the roof; no cacti "
                        + "(no natural ground) and no ball phase afterwards.");
                }
                else if (FinalAscentBallMode.Whole)
                {
                    Plugin.Log.LogInfo(Tag
                        + " Cactus Rain in Cactus Ball mode: balls and cacti fall, nothing "
                        + "sticks to the rolling players.");
                }
            }
            else
            {
                // Turning off a rain that was never on leaves the ball mode untouched.
                if (was)
                {
                    FinalAscentBallMode.RainEnded();
                }
            }
        }

        private static readonly System.Collections.Generic.List<Character> UprightNow
            = new System.Collections.Generic.List<Character>();
        private static readonly System.Collections.Generic.List<UnityEngine.Vector3> FieldsNow
            = new System.Collections.Generic.List<UnityEngine.Vector3>();

        private static float Pace()
        {
            // A card-driven "cacti" line paces itself, else the level tiers below.
            if (FinalAscentWeatherApi.Has(Key, "cacti"))
            {
                float e = FinalAscentWeatherApi.F(Key, "cacti", 0.5f);
                // A card value of zero or less means no sprouting; infinity is the signal for
                // that. Otherwise the pace lies between e and 2.5e, so 0.5 gives 0.5 to 1.25.
                return e <= 0f ? float.PositiveInfinity : UnityEngine.Random.Range(e, SproutMostExtreme * e);
            }
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed:
                    return UnityEngine.Random.Range(SproutLeastRelaxed, SproutMostRelaxed);
                case ApoLevel.Extreme:
                case ApoLevel.Impossible:
                {
                    float tempo = UnityEngine.Random.Range(SproutLeastExtreme, SproutMostExtreme);
                    // Nightmare divides the Extreme pace by 1.5, so a rolled 2.4 becomes 1.6.
                    return FinalAscentWeatherApi.Nightmare(Key) ? tempo / CactiNightmare : tempo;
                }
                default:
                    return UnityEngine.Random.Range(SproutLeast, SproutMost);
            }
        }

        private static float SproutDue()
        {
            float p = Pace();
            // With sprouting off the due time is simply retried a second later instead of being
            // set to infinity.
            return UnityEngine.Time.time + (float.IsInfinity(p) ? 1f : p);
        }

        // The ball rate multiplier: a card's "balls" value (balls/s per player) divided by
        // PerSecond, else the level tier.
        private static float Balls()
        {
            // The card default is the tier's own ball rate, so without a card Balls returns the
            // tier multiplier unchanged; a card value of 6 balls/s gives a multiplier of 2.
            return FinalAscentWeatherApi.F(
                Key, "balls", PerSecond * BallsByTier()) / PerSecond;
        }

        private static float BallsByTier()
        {
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed:
                    return BallsRelaxed;
                case ApoLevel.Extreme:
                    return BallsHard;
                case ApoLevel.Impossible:
                    // Nightmare at Impossible gives 1.3 × 2 = 2.6 times the base rate.
                    return FinalAscentWeatherApi.Nightmare(Key) ? BallsHard * BallsNightmare : BallsHard;
                default:
                    return 1f;
            }
        }

        private void Update()
        {
            // These ticks run on every client and whether or not the rain is wanted, so sprouts,
            // cacti and shrinking in progress finish after the rain stops.
            FinalAscentCactusStock.Tick();
            FinalAscentCacti.Flush();
            FinalAscentCacti.Step();
            FinalAscentCactusNoon.Tick();
            if (PhotonNetwork.IsMasterClient)
            { Settle(); }

            if (!Wanted || !PhotonNetwork.IsMasterClient || FinalAscentWeatherCalm.Now)
            {
                return;
            }

            List<Character> crowd = FinalAscentShroomRain.Living(UprightNow);
            // Walks backwards so RemoveAt does not skip the next character.
            for (int i = crowd.Count - 1; i >= 0; i--)
            {
                if (FinalAscentWeatherApi.Immune(crowd[i], Key))
                {
                    crowd.RemoveAt(i);
                }
            }
            if (crowd.Count == 0)
            {
                return;
            }
            List<Vector3> fields = FinalAscentShroomRain.Fields(crowd, FieldsNow);

            // Fractional balls are carried over frames. At 3 balls/s, a multiplier of 1 and 2
            // fields, a 0.1 s frame owes 0.6 of a ball.
            _owed += Time.deltaTime * PerSecond * Balls() * fields.Count;
            while (_owed >= 1f)
            {
                _owed -= 1f;
                // Each whole ball owed drops at a random field, so several can fall in one frame.
                Drop(fields[Random.Range(0, fields.Count)], crowd);
            }

            // Cacti sprout on their own pace, not while a sprout is still busy, never in
            // the airport.
            if (Time.time >= _nextSprout && !FinalAscentCacti.Busy
                && !FinalAscentPlace.AtAirport())
            {
                float paceSeconds = Pace();
                if (float.IsInfinity(paceSeconds))
                {
                    _nextSprout = Time.time + 1f;
                    // Returning here also skips nothing else, since sprouting is the last step of
                    // the frame.
                    return;
                }
                _nextSprout = Time.time + paceSeconds;
                FinalAscentCacti.Sprout(crowd);
            }
        }

        private static void Drop(Vector3 field, List<Character> upright)
        {
            // Up to six spots are tried; if all lie within Clear of a player the ball is dropped
            // from this frame's count without falling.
            for (int tries = 0; tries < 6; tries++)
            {
                Vector2 o = Random.insideUnitCircle * Around;
                float x = field.x + o.x;
                float z = field.z + o.y;
                if (!Free(x, z, upright))
                {
                    continue;
                }
                float baseY = field.y + Random.Range(HighLeast, HighMost);
                float y = baseY;
                RaycastHit down;
                if (FinalAscentPlace.AtAirport())
                {
                    // In the airport the start height is kept under the roof.
                    y = field.y + FinalAscentShroomRain.UnderRoof(
                        new Vector3(x, field.y, z), y - field.y);
                }
                else if (Physics.Raycast(
                    new Vector3(x, field.y + 120f, z), Vector3.down, out down, 240f,
                    HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    // Over high ground the start point is lifted to stay at least OverGround above
                    // the terrain, so a ball never spawns inside a slope.
                    y = Mathf.Max(y, down.point.y + OverGround);
                }
                Vector3 at = new Vector3(x, y, z);
                // The cap grows with the rate but never below 48; at a multiplier of 2.6 it is
                // round(124.8) = 125 balls.
                if (FinalAscentRainBall.All.Count >= Mathf.RoundToInt(
                    MostBalls * Mathf.Max(1f, Balls())))
                {
                    // At the cap the owed ball is simply lost, not kept for later.
                    return;
                }
                float kind = Random.value;
                try
                {
                    if (kind < ScorpionChance && MobManager.instance != null)
                    {
                        // Scorpions need the mob manager; without it that roll falls through to
                        // the berry band below.
                        PhotonNetwork.InstantiateRoomObject(
                            "0_Items/Scorpion", at, Random.rotation, 0, new object[] { Badge });
                    }
                    else if (kind < 0.03f)
                    {
                        PhotonNetwork.InstantiateItemRoom(
                            "Winterberry Yellow", at, Random.rotation, true);
                    }
                    else if (FinalAscentWeatherApi.Impossible(Key)
                        && Random.value < DynamiteChance)
                    {
                        GameObject mine = PhotonNetwork.InstantiateRoomObject(
                            "0_Items/Dynamite", at, Random.rotation, 0, new object[] { Badge });
                        Plugin.Log.LogInfo(Tag + " Cactus Rain: dynamite drops "
                            + (mine != null ? "" : "NOT (creation failed) ")
                            + "at " + FinalAscentBuilder.Fmt(at) + ".");
                    }
                    else
                    {
                        // Only cactus balls and dynamite carry the badge; berries are plain items
                        // and never become rain balls.
                        GameObject ball = PhotonNetwork.InstantiateRoomObject(
                            "0_Items/CactusBall", at, Random.rotation, 0, new object[] { Badge });
                        // Hush runs right after creation, before the first sync would send the
                        // falling ball to others.
                        FinalAscentRainBall.Hush(ball);   // not synced while it falls
                    }
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning(Tag + " Cactus Rain: drop failed (" + e.Message + ").");
                }
                // One ball per call: after a valid spot, success or failure, no further tries are
                // made.
                return;
            }
        }

        private static bool Free(float x, float z, List<Character> upright)
        {
            for (int i = 0; i < upright.Count; i++)
            {
                Vector3 c = upright[i].Center;
                // Compared in the ground plane only, with squared distances: a landing closer than
                // 4 m to any player is refused.
                if ((c.x - x) * (c.x - x) + (c.z - z) * (c.z - z) < Clear * Clear)
                {
                    return false;
                }
            }
            return true;
        }

        // Host: removes balls that finished shrinking, starts shrinking balls that are too
        // old or have lain still long enough, and tells the other clients to shrink them too.
        private static void Settle()
        {
            if (FinalAscentRainBall.All.Count == 0)
            { return; }
            List<int> settled = null;
            List<FinalAscentRainBall> all = FinalAscentRainBall.All;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                // Remove or OnDisable can shrink the list during the loop, so the index is checked
                // again.
                if (i >= all.Count)
                { continue; }   // a removal elsewhere shifted the list
                FinalAscentRainBall ball = all[i];
                if (ball == null)
                { continue; }
                if (ball.Shrinking)
                {
                    // Only the host removes a shrunk ball, once its Gone time has passed.
                    if (Time.time >= ball.Gone)
                    {
                        ball.Remove();
                    }
                    continue;
                }
                // Old age: any loose ball past MostAge shrinks.
                if (Time.time - ball.Born >= FinalAscentRainBall.MostAge
                    && ball.View != null && ball.Loose())
                {
                    (settled ?? (settled = new List<int>())).Add(ball.View.ViewID);
                    ball.Shrink();
                    continue;
                }
                if (!ball.Lies(StillSpeed))
                {
                    // Any movement resets the still timer, so StillSeconds must pass in one
                    // unbroken stretch.
                    ball.Still = 0f;
                    continue;
                }
                ball.Still += Time.deltaTime;
                if (ball.Still >= StillSeconds && ball.View != null)
                {
                    (settled ?? (settled = new List<int>())).Add(ball.View.ViewID);
                    ball.Shrink();
                }
            }
            if (settled != null)
            {
                int[] ids = settled.ToArray();
                if (PhotonNetwork.InRoom)
                {
                    // Every other peer shrinks its own view of the settled balls.
                    Character self = Character.localCharacter;
                    if (self != null && self.refs != null && self.refs.view != null)
                    {
                        // The RPC goes through the host's own character view, so it is sent only
                        // while the host has a character with a view.
                        self.refs.view.RPC("RPC_FinalAscentBallsShrink",
                            RpcTarget.Others, new object[] { ids });
                    }
                }
            }
        }

        // Any client: the host's settled balls begin shrinking here (RPC above).
        internal static void Shrink(int[] ids)
        {
            if (ids == null)
            { return; }
            for (int i = 0; i < ids.Length; i++)
            {
                // Balls already gone on this client are skipped.
                PhotonView v = PhotonView.Find(ids[i]);
                FinalAscentRainBall ball = v != null
                    ? v.GetComponent<FinalAscentRainBall>() : null;
                if (ball != null)
                {
                    ball.Shrink();
                }
            }
        }

    }

    // A Cactus Rain ball. While its owner lets it fall, physics syncing is off; it is
    // turned back on when the ball first touches something or after FallMost seconds.
    // The ball gets a dull, non-bouncy material, and when settled it shrinks away and
    // is removed.
    internal sealed class FinalAscentRainBall : MonoBehaviour
    {
        /// <summary>
        /// Also used as the friction of the shared ball material.
        /// </summary>
        private const float ShrinkSeconds = 0.6f;
        private static PhysicsMaterial _dull;
        internal PhotonView View;
        internal float Still;
        internal bool Shrinking;
        internal float Gone;
        private Item _item;
        private Rigidbody _rig;
        private StickyItemComponent _sticky;
        private Vector3 _from;
        private float _began;
        /// <summary>
        /// Seconds after creation that a loose ball may live before it shrinks regardless of
        /// movement.
        /// </summary>
        internal const float MostAge = 25f;

        private const float FallMost = 4.5f; // a silent ball syncs again after this, even without a collider hit

        private ItemPhysicsSyncer _syncer;

        // ItemPhysicsSyncer.shouldSync, read through reflection; null if the field is missing.
        private static readonly HarmonyLib.AccessTools.FieldRef<ItemPhysicsSyncer, bool> SyncOn = SyncField();

        private static HarmonyLib.AccessTools.FieldRef<ItemPhysicsSyncer, bool> SyncField()
        {
            try
            { return HarmonyLib.AccessTools.FieldRefAccess<ItemPhysicsSyncer, bool>("shouldSync"); }
            catch (System.Exception)
            { return null; }
        }

        internal static readonly System.Collections.Generic.List<FinalAscentRainBall> All
            = new System.Collections.Generic.List<FinalAscentRainBall>();

        internal float Born;

        private void Awake()
        {
            View = GetComponentInParent<PhotonView>();
            _item = GetComponentInParent<Item>();
            _rig = _item != null && _item.rig != null
                ? _item.rig
                : GetComponentInParent<Rigidbody>();
            _sticky = GetComponentInParent<StickyItemComponent>();
            Born = Time.time;
            _syncer = SyncOn != null ? GetComponentInParent<ItemPhysicsSyncer>() : null;
            // Only the owner silences syncing; other clients turn it back on and forget the
            // syncer, so Land never touches it there.
            if (_syncer != null && View != null && View.IsMine)
            {
                SyncOn(_syncer) = false;
                _quiet = true;   // silent until the ball lands
            }
            else if (_syncer != null)
            {
                SyncOn(_syncer) = true;
                _syncer = null;
            }
            Dull();
        }

        // Turns off physics syncing of a freshly dropped ball; local only, no RPC.
        internal static void Hush(GameObject ball)
        {
            ItemPhysicsSyncer s = ball != null && SyncOn != null
                ? ball.GetComponent<ItemPhysicsSyncer>() : null;
            if (s != null)
            {
                SyncOn(s) = false;
            }
        }

        private bool _quiet;

        private void OnCollisionEnter()
        {
            Land();
        }

        // Runs once, from the first collision or the fall watchdog in Update: syncing
        // is turned back on.
        private void Land()
        {
            if (!_quiet)
            {
                return;
            }
            _quiet = false;
            if (_syncer == null)
            {
                return;
            }
            SyncOn(_syncer) = true;
            // A few forced frames send the landed state at once rather than waiting for the next
            // change.
            _syncer.ForceSyncForFrames(3);
        }

        private void OnEnable()
        {
            // OnEnable can run again after a disable, so the ball is added only once.
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        // One shared material for all rain balls: no bounce, friction to stop sliding.
        private void Dull()
        {
            if (_dull == null)
            {
                _dull = new PhysicsMaterial("FA_CactusRainBall")
                {
                    bounciness = 0f,
                    dynamicFriction = ShrinkSeconds,
                    staticFriction = ShrinkSeconds,
                    bounceCombine = PhysicsMaterialCombine.Minimum,
                    frictionCombine = PhysicsMaterialCombine.Average
                };
            }
            Collider[] cols = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null && !cols[i].isTrigger)
                {
                    cols[i].sharedMaterial = _dull;
                }
            }
        }

        internal bool Lies(float slowest)
        {
            if (_item == null || _rig == null || !gameObject.activeInHierarchy)
            { return false; }
            // Held, kinematic or stuck to a character: not lying.
            if (!Loose())
            { return false; }
            // A sleeping body counts as lying even when its last velocity was not below the limit.
            return _rig.IsSleeping() || _rig.linearVelocity.sqrMagnitude < slowest * slowest;
        }

        internal bool Loose()
        {
            return _item != null && _rig != null && gameObject.activeInHierarchy
                && _item.itemState == ItemState.Ground && _item.holderCharacter == null
                && !_rig.isKinematic && (_sticky == null || _sticky.stuckToCharacter == null);
        }

        // Starts shrinking the ball: interaction and colliders off, physics frozen; the
        // host removes it once Gone has passed.
        internal void Shrink()
        {
            if (Shrinking)
            {
                return;
            }
            Shrinking = true;
            _began = Time.time;
            // Removal waits 0.1 s past the shrink so the last scaled frame is shown first.
            Gone = _began + ShrinkSeconds + 0.1f;
            _from = transform.localScale;
            if (_item != null)
            {
                // Colliders go off and the body turns kinematic so the ball neither blocks, falls
                // nor is picked up while it shrinks.
                _item.blockInteraction = true;   // nobody reaches for it mid-shrink
                if (_item.colliders != null)
                {
                    for (int i = 0; i < _item.colliders.Length; i++)
                    {
                        if (_item.colliders[i] != null)
                        {
                            _item.colliders[i].enabled = false;
                        }
                    }
                }
            }
            if (_rig != null)
            {
                _rig.isKinematic = true;
            }
        }

        private void Update()
        {
            if (_quiet && Time.time - Born >= FallMost)
            {
                Land();
            }
            if (!Shrinking)
            {
                return;
            }
            float t = Mathf.Clamp01((Time.time - _began) / ShrinkSeconds);
            // The scale never reaches zero, keeping a tiny but valid transform until removal.
            transform.localScale = _from * Mathf.Max(0.001f, 1f - Mathf.SmoothStep(0f, 1f, t));
        }

        internal void Remove()
        {
            All.Remove(this);
            try
            {
                // Only the host destroys the networked object for everyone; other clients, or a
                // failed destroy, remove only the local object.
                if (View != null && PhotonNetwork.IsMasterClient)
                {
                    PhotonNetwork.Destroy(View);
                }
                else
                {
                    Object.Destroy(gameObject);
                }
            }
            catch (System.Exception)
            {
                Object.Destroy(gameObject);
            }
        }
    }

    // Rain balls do not stick to players who are immune to the rain or spared by the
    // rest pause; every other stick goes ahead as usual.
    [HarmonyLib.HarmonyPatch(typeof(CactusBall), nameof(CactusBall.StickToCharacterLocal))]
    internal static class FinalAscentRainBallGuard
    {
        private static bool Prefix(CactusBall __instance, Character character)
        {
            // Players neither immune nor spared always get the usual stick; for the others only
            // rain balls are stopped.
            if (character == null || __instance == null
                || !FinalAscentWeatherApi.Immune(character, FinalAscentCactusRain.Key)
                   && !FinalAscentRestPause.Spares(character))
            {
                return true;
            }
            return __instance.GetComponentInParent<FinalAscentRainBall>() == null;
        }
    }
}
