/*
 * Runs the blood-moon hunt as one persistent component whose state is mostly static, so the hooks
 * Track, Controls and Quarry work without an instance handle. Track calls Install and files each
 * hostile in Hunters. Update prunes destroyed bodies every frame, and every TickEvery seconds it
 * does three things in order: it refreshes camper loudness in Listen, lets the host retarget and
 * pace its owned hostiles through Direct, Choose, Aim and Pace, and drives the Scoutmaster and
 * ghost-ball timers in Summons. Non-host clients send their own voice level to the master client,
 * where Ear stores it for Listen. Each client also computes its own danger for the bar.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
/// The blood-moon hunt. While the extreme blood weather is applied, the host steers every tracked
/// mob and zombie toward the most tempting living camper (by sight, gait and voice loudness), the
/// Scoutmaster is sent after the loudest camper now and then, and ghost balls appear near campers.
/// Every client shows a danger bar for its own character.
/// </summary>
[DefaultExecutionOrder(610)]
internal sealed class FinalAscentCrimsonHunt : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Multiplier used by More, rounded up: a pack of 5 becomes ceil(7.0) = 7 and a pack of 3
    /// becomes ceil(4.2) = 5.
    /// </summary>
    private const float PackFactor = 1.4f;
    internal const int NightmareCap = 56;
    /// <summary>
    /// Seconds between decision passes. Voice also adds this value to the level of any camper who
    /// is speaking.
    /// </summary>
    private const float TickEvery = 0.3f;
    /// <summary>
    /// Sight reaches 35 m. Hearing reaches 30 m plus 70 m times loudness, so a loudness of 0.5 is
    /// heard out to 65 m. Both are multiplied by a hostile's Reach.
    /// </summary>
    private const float SightMeters = 35f;
    private const float VoiceMeters = 30f;
    private const float VoicePerLoud = 70f;
    /// <summary>
    /// Each unit of loudness adds 2.5 interest when the camper is also seen, and 2 when the camper
    /// is heard but hidden.
    /// </summary>
    private const float VoiceSeen = 2.5f;
    private const float VoiceHidden = 2f;
    /// <summary>
    /// Loudness widens the distance scale in Choose, so loud campers far away still score well.
    /// </summary>
    private const float TalkPull = 1.5f;
    /// <summary>
    /// A scorpion's Reach multiplies its senses, its distance scale and its danger range. Its speed
    /// factor scales both its movement speed and its turn rate.
    /// </summary>
    private const float ScorpionReach = 2.5f;
    private const float ScorpionSpeed = 1.6f;
    /// <summary>
    /// Inside 4 m a camper is worth at least 0.5 interest, even when silent and out of sight.
    /// </summary>
    private const float SmellMeters = 4f;
    private const float SmellInterest = 0.5f;
    /// <summary>
    /// Interest a seen camper is worth for each gait: sneaking, walking or sprinting.
    /// </summary>
    private const float SneakShare = 0.15f;
    private const float WalkShare = 0.6f;
    private const float SprintShare = 1f;
    /// <summary>
    /// Horizontal speed in meters per second below which a grounded camper counts as sneaking.
    /// </summary>
    private const float SneakSpeed = 1.5f;
    /// <summary>
    /// The least interest a hostile acts on. The HUD also uses it as the number of seconds between
    /// danger re-judgements.
    /// </summary>
    internal const float Notice = 0.2f;
    /// <summary>
    /// Loudness halves every 2 seconds with no new voice.
    /// </summary>
    private const float LoudHalfLife = 2f;
    /// <summary>
    /// Scales the mouth amplitude in Voice and the speed boost in Pace: a loudness of 1 makes a
    /// hostile 70% faster.
    /// </summary>
    private const float LoudBoost = 0.7f;
    private const float HuntScale = 15f;
    /// <summary>
    /// A rival must score 30% more than the current quarry to take it over. A quarry that is no
    /// longer noticed is kept for 2.5 s.
    /// </summary>
    private const float Stick = 1.3f;
    private const float LoseSeconds = 2.5f;

    /// <summary>
    /// Photon event code and check value for voice reports. Ear drops any payload whose first int
    /// differs from Magic.
    /// </summary>
    private const byte VoiceEvent = 150;
    private const int Magic = 1129465942;
    /// <summary>
    /// A report counts for 1.5 s. A speaking client resends after 0.9 s or after a change of 0.08,
    /// and levels at or below 0.02 count as silence.
    /// </summary>
    private const float ReportKeep = 1.5f;
    private const float ReportEvery = 0.9f;
    private const float ReportStep = 0.08f;
    private const float Silent = 0.02f;

    /// <summary>
    /// The HUD judges hostiles within 35 m, and traps only within 8 m. A hunted camper's danger
    /// never drops below 0.55, and only the six nearest hostiles are weighed.
    /// </summary>
    private const float DangerMeters = 35f;
    private const float TrapMeters = 8f;
    private const float DangerFloor = 0.25f;
    private const float DangerFull = 1.2f;
    private const float HuntedLeast = 0.55f;
    private const int Judged = 6;
    /// <summary>
    /// Size of the bar and its spacing from the bottom of the HUD, in canvas units.
    /// </summary>
    private const float BarWide = 360f;
    private const float BarHigh = 12f;
    private const float BarUp = 26f;
    private const float BarGap = 6f;

    /// <summary>
    /// The first Scoutmaster hunt comes 45–90 s after the schedule starts, then one every 60–120 s,
    /// doubled by PermaCalm. Each hunt lasts up to 40 s, and the forced target runs for 8 s and is
    /// renewed every 3 s.
    /// </summary>
    private const float ScoutFirstMin = 45f;
    private const float ScoutFirstMax = 90f;
    private const float ScoutCalmMin = 60f;
    private const float ScoutCalmMax = 120f;
    private const float PermaCalm = 2f;
    private const float ScoutHuntFor = 40f;
    private const float ScoutForced = 8f;
    private const float ScoutRenew = 3f;
    /// <summary>
    /// Another camper must be louder by 0.35 to draw the Scoutmaster off. He is sent away 0.6 s
    /// after a hunt, then chills for 20 s, and a Scoutmaster this code brought is removed 4.5 s
    /// after the hunt.
    /// </summary>
    private const float ScoutLouder = 0.35f;
    private const float ScoutAwayAfter = 0.6f;
    private const float ScoutChill = 20f;
    private const float ScoutRemoveAfter = 4.5f;

    /// <summary>
    /// The first ghost ball comes after 25–45 s, then one every 35–60 s. At most two balls are out
    /// at a time, each placed 12–20 m out and 1–3 m up, with eight placement tries.
    /// </summary>
    private const float BallFirstMin = 25f;
    private const float BallFirstMax = 45f;
    private const float BallEveryMin = 35f;
    private const float BallEveryMax = 60f;
    private const int BallsMost = 2;
    private const float BallNear = 12f;
    private const float BallFar = 20f;
    private const float BallRiseMin = 1f;
    private const float BallRiseMax = 3f;
    private const int BallTries = 8;
    /// <summary>
    /// Pick prefers the loudest camper only when that camper is above this level. Below it, Pick
    /// chooses at random.
    /// </summary>
    private const float PickLoud = 0.05f;

    /// <summary>
    /// Set once by Install. The static lists survive even if the holder object is lost.
    /// </summary>
    private static FinalAscentCrimsonHunt _instance;

    /// <summary>
    /// Every tracked hostile of any kind. Steered holds only the view IDs of mobs and zombies,
    /// because Controls consults it for patches.
    /// </summary>
    private static readonly List<Hunter> Hunters = new List<Hunter>();
    private static readonly HashSet<int> Steered = new HashSet<int>();

    /// <summary>
    /// Reflection handles into game members. Each can be null if the member is not found, and every
    /// use checks for that first.
    /// </summary>
    private static readonly System.Reflection.MethodInfo MobState = AccessTools.PropertyGetter(typeof(Mob), "mobState");
    private static readonly System.Reflection.MethodInfo SetMobTarget = AccessTools.PropertySetter(typeof(Mob), "targetChar");
    private static readonly System.Reflection.FieldInfo MobTarget = AccessTools.Field(typeof(Mob), "_targetChar");
    private static readonly System.Reflection.MethodInfo MobValid = AccessTools.Method(typeof(Mob), "TargetValid");
    private static readonly System.Reflection.MethodInfo SetZombieTarget = AccessTools.Method(typeof(MushroomZombie), "SetCurrentTarget");

    /// <summary>
    /// Loudness by view ID, as used by the hunt. Reported and ReportedAt hold what Ear last
    /// received, and _sent/_sentAt hold what this client last sent. _sentAt starts at -10 so the
    /// first report is never throttled.
    /// </summary>
    private static readonly Dictionary<int, float> Loudness = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> Reported = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> ReportedAt = new Dictionary<int, float>();
    private static float _sent;
    private static float _sentAt = -10f;

    /// <summary>
    /// Refilled by Direct on each pass and read by Pick. Both run only on the host, and Direct runs
    /// first within the tick.
    /// </summary>
    private static readonly List<Character> Prey = new List<Character>();

    /// <summary>
    /// Time of the next decision pass.
    /// </summary>
    private float _tick;
    /// <summary>
    /// _wasPrey remembers whether the Scoutmaster targeted the local character last frame.
    /// _aimWarned keeps the targeting warning to a single log.
    /// </summary>
    private static bool _wasPrey;
    private static bool _aimWarned;

    /// <summary>
    /// Bar colours: the dark red shows at zero danger and the bright red at full danger.
    /// </summary>
    private static readonly Color Calm = new Color(0.45f, 0.04f, 0.04f, 1f);
    private static readonly Color Hot = new Color(1f, 0.06f, 0.03f, 1f);
    private GameObject _hud;
    private RectTransform _tray;
    private RectTransform _fill;
    private Image _gauge;
    private CanvasGroup _fade;
    /// <summary>
    /// _danger is the value shown, eased toward _goal. _near says a hostile is in range, and _judge
    /// is when to compute _goal again.
    /// </summary>
    private float _danger;
    private float _goal;
    private bool _near;
    private float _judge;

    /// <summary>
    /// Key under which the Scoutmaster this code brought into the room is remembered, so a later
    /// host can adopt it.
    /// </summary>
    private static readonly string ScoutRoomKey = "APXEQFsm";
    /// <summary>
    /// Private Scoutmaster fields. ScoutBusy refuses to stage any hunt when ForcedUntil is not
    /// found.
    /// </summary>
    private static readonly System.Reflection.FieldInfo ForcedUntil = AccessTools.Field(typeof(Scoutmaster), "targetForcedUntil");
    private static readonly System.Reflection.FieldInfo Throwing = AccessTools.Field(typeof(Scoutmaster), "isThrowing");
    private static readonly System.Reflection.FieldInfo TpCounter = AccessTools.Field(typeof(Scoutmaster), "tpCounter");
    private static readonly System.Reflection.FieldInfo Chill = AccessTools.Field(typeof(Scoutmaster), "chillForSeconds");

    /// <summary>
    /// Scoutmaster hunt state. A time of -1 means nothing is scheduled, and _scoutBrought is -1
    /// when this code owns no spawned Scoutmaster.
    /// </summary>
    private static Character _scoutPrey;
    private static float _scoutUntil;
    private static float _scoutRenew;
    private static bool _scoutThrew;
    private static float _scoutAdopt;
    private static float _summonsTick;
    private static bool _scoutWarned;
    private static float _scoutDue = -1f;
    private static float _scoutAway = -1f;
    private static float _scoutClear = -1f;
    private static float _scoutRemove = -1f;
    private static int _scoutBrought = -1;
    private static float _ballDue = -1f;
    /// <summary>
    /// Balls conjured by this host, counted against BallsMost.
    /// </summary>
    private static readonly List<Peak.GhostBall> Balls = new List<Peak.GhostBall>();

    /// <summary>True while the extreme blood weather is applied and its sky is wanted.</summary>
    internal static bool On
        => FinalAscentWeather.RunsExtreme("blood") && FinalAscentBloodMoonSky.Wanted;

    /// <summary>
    /// Converts between meters and the game's world units through CharacterStats.unitsToMeters.
    /// </summary>
    private static float Units(float meters) => meters / CharacterStats.unitsToMeters;

    private static float Meters(float units) => units * CharacterStats.unitsToMeters;

    /// <summary>Pack size while the hunt is on.</summary>
    internal static int More(int count)
    {
        // Outside the hunt, pack sizes are left as they are.
        if (!On) return count;
        return Mathf.CeilToInt(count * PackFactor);
    }

    internal static void Install()
    {
        // Install is idempotent, so the holder and the Ear callback are registered only once.
        if (_instance != null) return;
        var holder = new GameObject("FA_CrimsonHunt");
        Object.DontDestroyOnLoad(holder);
        _instance = holder.AddComponent<FinalAscentCrimsonHunt>();
        PhotonNetwork.AddCallbackTarget(new Ear());
    }

    /// <summary>Takes a hostile into the hunt; only the host ever steers it.</summary>
    internal static void Track(Component body)
    {
        // Hostiles that appear while the hunt is off are never tracked. Install runs here so
        // tracking can come before any explicit install.
        if (body == null || !On) return;
        Install();

        // Kinds are tested in order, so a FrogTongue never reaches the Mob branch. Any other
        // component becomes a Trap, which is only glowed and weighed for danger.
        var one = new Hunter { Body = body };
        if (body is FrogTongue)
            one.Kind = Kind.Frog;
        else if (body is Mob mob)
        {
            one.Kind = Kind.Mob;
            // BaseSpeed is the speed before any boost. Pace always scales from it, so boosts never
            // compound.
            one.BaseSpeed = mob.movementSpeed;
            if (mob is Scorpion)
            {
                one.Reach = ScorpionReach;
                one.BaseSpeed *= ScorpionSpeed;
                mob.movementSpeed = one.BaseSpeed;
                mob.turnRate *= ScorpionSpeed;
                // Keeps a scorpion awake out to its sensing reach: Sense(2.5) = 100 m × 2.5 = 250
                // m, converted to units, plus 10.
                mob.sleepDistance = Mathf.Max(mob.sleepDistance, Units(Sense(ScorpionReach)) + 10f);
            }
        }
        else if (body is MushroomZombie)
        {
            one.Kind = Kind.Zombie;
            one.Figure = body.GetComponent<Character>();
        }
        else
            one.Kind = Kind.Trap;

        // A body with no PhotonView gets ID 0 and is never steered or answered by Quarry.
        one.View = body.GetComponentInParent<PhotonView>();
        one.Id = one.View != null ? one.View.ViewID : 0;
        if (one.Id != 0 && (one.Kind == Kind.Mob || one.Kind == Kind.Zombie))
            Steered.Add(one.Id);
        // The local copy is captured so the glow's position callback follows this hunter every
        // frame.
        var keep = one;
        one.Glow = Glow.Dress(body.gameObject, () => Where(keep));
        Hunters.Add(one);
    }

    /// <summary>Patch predicate: only our steered hostiles, and only while the hunt is live.</summary>
    internal static bool Controls(PhotonView view)
        => view != null && Steered.Contains(view.ViewID) && view.IsMine && On;

    /// <summary>Patch hook: the camper this hostile is after, or null when it is spent.</summary>
    internal static Character Quarry(PhotonView view)
    {
        // Returns the target of the first hunter with this view ID, or null when the hunt is off,
        // the view is unknown or the hostile is spent.
        if (view == null || !On) return null;
        int id = view.ViewID;
        foreach (Hunter one in Hunters)
        {
            if (one.Id == id) return Spent(one) ? null : TargetOf(one);
        }
        return null;
    }

    /// <summary>
    /// The farthest any hostile can sense: max(35 m sight, 30 + 70 m at full loudness) = 100 m,
    /// times the reach.
    /// </summary>
    private static float Sense(float reach)
        => Mathf.Max(SightMeters, VoiceMeters + VoicePerLoud) * reach;

    private static Vector3 Where(Hunter one)
    {
        // A destroyed body yields Vector3.zero. Glow treats zero as "do not move".
        if (one.Body == null) return Vector3.zero;
        if (one.Kind == Kind.Zombie && one.Figure != null) return one.Figure.Center;
        return one.Body.transform.position;
    }

    /// <summary>
    /// Callers check Spent first, which rules out a destroyed body. Zombies see from the character
    /// head, and other kinds from 0.6 m above the body's pivot.
    /// </summary>
    private static Vector3 Eye(Hunter one)
    {
        if (one.Kind == Kind.Zombie && one.Figure != null) return one.Figure.Head;
        return one.Body.transform.position + Vector3.up * Units(0.6f);
    }

    private static bool Spent(Hunter one)
    {
        // Destroyed bodies are spent. Traps are never spent.
        if (one.Body == null) return true;
        switch (one.Kind)
        {
            case Kind.Zombie:
                return ((MushroomZombie)one.Body).currentState == MushroomZombie.State.Dead;
            case Kind.Mob:
            case Kind.Frog:
                // A mob or frog that has been picked up, so that its Item is no longer on the
                // ground, counts as spent. So does one whose reflected mob state is Dead.
                Item held = one.Body.GetComponent<Item>();
                if (held != null && held.itemState != ItemState.Ground) return true;
                return MobState != null && System.Convert.ToInt32(MobState.Invoke(one.Body, null)) == (int)Mob.MobState.Dead;
            default:
                return false;
        }
    }
    
    /// <summary>
    /// Only zombies and mobs expose a target. Frogs and traps always yield null.
    /// </summary>
    private static Character TargetOf(Hunter one)
    {
        if (one.Body == null) return null;
        if (one.Kind == Kind.Zombie)
            return ((MushroomZombie)one.Body).currentTarget;
        if (one.Kind == Kind.Mob && MobTarget != null)
            return MobTarget.GetValue(one.Body) as Character;
        return null;
    }

    /// <summary>A person's voice right now, 0..1.</summary>
    private static float Voice(Character who)
    {
        // A silent mouth gives 0. A speaking one gives 0.3 + 0.7 × amplitude, clamped, so an
        // amplitude of 0.5 gives 0.65.
        AnimatedMouth mouth = who.refs != null ? who.refs.animatedMouth : null;
        if (mouth == null || !mouth.isSpeaking) return 0f;
        return Mathf.Clamp01(TickEvery + LoudBoost * mouth.NormalizedAmplitude);
    }

    /// <summary>How loud a camper is, 0..1, as last heard (decays over time).</summary>
    internal static float Loud(Character who)
    {
        // Unknown, bot or viewless campers are silent.
        if (who != null && who.photonView != null && Loudness.TryGetValue(who.photonView.ViewID, out float said))
            return said;
        return 0f;
    }

    /// <summary>Updates every camper's loudness: the old value decays by its half-life, a new
    /// voice (local, or reported by the camper's own client) replaces it when louder.</summary>
    private static void Listen(float elapsed)
    {
        // The decay factor for this pass. A normal 0.3 s pass keeps 0.5^0.15 ≈ 0.90 of the old
        // value, so 0.8 becomes about 0.72 unless a new voice is louder.
        float keep = Mathf.Pow(0.5f, elapsed / LoudHalfLife);
        foreach (Character who in Character.AllCharacters)
        {
            // Bots and campers without a view never get a loudness entry.
            if (who == null || who.isBot || who.photonView == null) continue;
            int id = who.photonView.ViewID;

            float heard = Loudness.TryGetValue(id, out float was) ? was * keep : 0f;
            bool alive = who.data != null && !who.data.dead;
            // A passed-out camper's old value keeps decaying, but no new voice is added.
            float spoke = alive && !who.data.passedOut ? Voice(who) : 0f;
            // The local camper's voice is sent on to the host. For remote campers, the louder of
            // the mouth seen locally and a fresh report counts.
            if (who.IsLocal)
                Report(id, spoke);
            else
                spoke = Mathf.Max(spoke, Heard(id));

            // Dead campers are reset to 0, so they do not pull hostiles after respawning.
            Loudness[id] = alive ? Mathf.Max(heard, spoke) : 0f;
        }
    }

    /// <summary>What a camper's own client last reported about its voice, while still fresh.</summary>
    private static float Heard(int id)
        => Reported.TryGetValue(id, out float loud) && ReportedAt.TryGetValue(id, out float at)
           && Time.time - at <= ReportKeep ? loud : 0f;

    /// <summary>A non-host client sends its own voice level to the master client. Only sent when
    /// the level has changed by a step or the last send has gone stale.</summary>
    private static void Report(int id, float loud)
    {
        // Only a non-host client in an online room sends reports. The host reads its own mouth
        // directly.
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) return;
        bool shouting = loud > Silent;
        // While speaking, a report is skipped if it changed by less than 0.08 and the last send is
        // under 0.9 s old: after sending 0.50, a 0.55 is skipped but a 0.60 is sent. When silent,
        // one zero is sent and then nothing more.
        if (shouting ? Mathf.Abs(loud - _sent) < ReportStep && Time.time - _sentAt < ReportEvery
                     : _sent <= Silent)
            return;

        float now = shouting ? loud : 0f;
        _sent = now;
        _sentAt = Time.time;
        // The payload is three ints: the check value, the view ID and the loudness in thousandths
        // (0.655 becomes 655). Unreliable delivery is enough because the level is resent often.
        PhotonNetwork.RaiseEvent(VoiceEvent, new[] { Magic, id, Mathf.RoundToInt(now * 1000f) },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendUnreliable);
    }

    /// <summary>Crouched or barely walking on the ground.</summary>
    internal static bool Sneaking(Character who)
    {
        CharacterData data = who.data;
        // Crouching always counts as sneaking. Sprinting, climbing or being airborne never does.
        // Otherwise the camper must be slower than 1.5 m/s on the flat.
        if (data.isCrouching) return true;
        if (data.isSprinting || data.isClimbingAnything || !data.isGrounded) return false;
        Vector3 pace = data.avarageVelocity;
        pace.y = 0f;
        return Meters(pace.magnitude) < SneakSpeed;
    }

    /// <summary>What a glance at this gait is worth to a hostile.</summary>
    private static float Gait(Character who)
    {
        // Returns 0.15, 0.6 or 1 interest for a seen camper, depending on gait.
        if (Sneaking(who)) return SneakShare;
        if (!who.data.isSprinting) return WalkShare;
        return SprintShare;
    }

    /// <summary>How tempting this camper is to a searching hostile, and how far away he is.</summary>
    internal static float Interest(Character who, Vector3 eye, out float meters)
        => Interest(who, eye, 1f, out meters);

    /// <inheritdoc cref="Interest(Character, Vector3, out float)"/>
    private static float Interest(Character who, Vector3 eye, float reach, out float meters)
    {
        // Worked example: a walking camper 20 m away with loudness 0.5 who is in view scores 0.6 +
        // 0.5 × 2.5 = 1.85. Behind terrain the same camper scores 0.5 × 2 = 1.0. A silent camper
        // hidden at 3 m still scores 0.5.
        meters = Meters(Vector3.Distance(eye, who.Center));
        float loud = Loud(who);
        float heard = (VoiceMeters + VoicePerLoud * loud) * reach;
        float know = SightMeters * reach;
        // Out of every range, the costly linecast is skipped and the camper is worth nothing.
        if (meters > know && meters > heard && meters > SmellMeters)
            return 0f;

        // Sight needs range and a terrain linecast from the eye to the camper's centre. Triggers
        // do not block it.
        bool seen = meters <= know && !Physics.Linecast(eye, who.Center, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        float value = seen ? Gait(who) : 0f;
        if (loud > Silent && meters <= heard) value += loud * (seen ? VoiceSeen : VoiceHidden);
        if (meters <= SmellMeters) value = Mathf.Max(value, SmellInterest);
        return value;
    }

    private void Update()
    {
        // When the hunt ends or play stops, every glow fades, tracking is dropped and voice state
        // is cleared. Summons(false) winds down any Scoutmaster business, and Hud(false) fades the
        // bar.
        if (!On || !FinalAscentPlace.InPlay())
        {
            if (Hunters.Count > 0)
            {
                foreach (Hunter one in Hunters) one.Glow?.Fade();
                Hunters.Clear();
                Steered.Clear();
            }
            Loudness.Clear();
            Reported.Clear();
            ReportedAt.Clear();
            _sent = 0f;
            _wasPrey = false;
            Summons(false);
            Hud(false);
            return;
        }

        // Runs every frame on every client, because it drives only local feedback.
        Hunted();
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = Hunters.Count - 1; i >= 0; i--)
        {
            if (Hunters[i].Body == null)
            {
                Steered.Remove(Hunters[i].Id);
                Hunters.RemoveAt(i);
            }
        }

        if (Time.time >= _tick)
        {
            // How long the last pass was overdue, capped below.
            float elapsed = TickEvery + Mathf.Max(0f, Time.time - _tick);
            _tick = Time.time + TickEvery;
            Listen(Mathf.Min(elapsed, 1f));
            // A spent hostile's glow fades.
            foreach (Hunter h in Hunters)
            {
                if (h.Glow != null && Spent(h)) h.Glow.Fade();
            }
            // Only the master client, or an offline player, steers hostiles.
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) Direct();
            // Runs after Direct because Pick reads the Prey list that Direct just filled.
            Summons(true);
        }
        Hud(true);
    }

    /// <summary>Locally, once each time the Scoutmaster starts targeting the local character.</summary>
    private static void Hunted()
    {
        Character me = Character.localCharacter;
        // While another event has the Scoutmaster, his targeting is not credited to this hunt.
        var him = me != null && !Taken() ? Primary() : null;
        bool now = him != null && him.currentTarget == me && me.data != null && !me.data.dead;
        // Fires the deed once on the rising edge, not on every frame he keeps targeting.
        if (now && !_wasPrey)
            FinalAscentWeatherApi.Deed("blood", 206, 1f);
        _wasPrey = now;
    }

    private static void Direct()
    {
        List<Character> standing = Prey;
        standing.Clear();
        // During a rest pause the list stays empty. Every hostile then loses its quarry, because
        // Choose sees no prey and aims at null.
        if (!FinalAscentRestPause.Paused)
            foreach (Character who in Character.AllCharacters)
            {
                // Bots, the dead, the fully passed out and sheltered campers are never prey.
                if (who != null && !who.isBot && who.data != null
                    && !who.data.dead && !who.data.fullyPassedOut && !FinalAscentRestPause.Shelters(who))
                    standing.Add(who);
            }

        foreach (Hunter one in Hunters)
        {
            // Frogs and traps are never steered. Only mobs and zombies this client owns, and that
            // are not spent, are steered.
            if (one.Kind != Kind.Mob && one.Kind != Kind.Zombie) continue;
            if (one.View == null || !one.View.IsMine || Spent(one)) continue;
            Choose(one, standing);
        }
    }

    /// <summary>Keeps the quarry already chased unless someone else is clearly more tempting; a
    /// quarry that goes unnoticed is held a short while before it is let go.</summary>
    private static void Choose(Hunter one, List<Character> prey)
    {
        Vector3 eye = Eye(one);
        Character best = null;
        float takes = 0f, keeps = 0f;

        // The current quarry counts as kept only while it is still eligible prey. Otherwise the
        // best candidate replaces it at once.
        Character keep = one.Target != null && prey.Contains(one.Target) ? one.Target : null;
        foreach (Character who in prey)
        {
            if (!Fits(one, who)) continue;
            float value = Interest(who, eye, one.Reach, out float meters);
            if (value < Notice) continue;

            // Interest is scaled down by distance. With value 1.85, 20 m, reach 1 and loudness
            // 0.5, the score is 1.85 / (1 + 20 / (15 × 1.75)) ≈ 1.05. Louder campers shrink that
            // penalty.
            float score = value / (1f + meters / (HuntScale * one.Reach * (1f + TalkPull * Loud(who))));
            if (who == keep) keeps = score;
            if (score > takes) { takes = score; best = who; }
        }

        Character pick;
        // The quarry is still noticed. A rival takes over only by beating its score by 30%:
        // against 1.0, a rival needs more than 1.3.
        if (keep != null && keeps > 0f)
        {
            one.LostSince = -1f;
            pick = best != keep && takes > keeps * Stick ? best : keep;
        }
        else if (keep != null && best == null)
        {
            if (one.LostSince < 0f) one.LostSince = Time.time;
            pick = Time.time - one.LostSince < LoseSeconds ? keep : null;
        }
        else
        {
            one.LostSince = -1f;
            pick = best;
        }

        Aim(one, pick);
        // A null pick gives loudness 0, which takes any speed boost back off.
        Pace(one, pick != null ? Loud(pick) : 0f);
    }

    /// <summary>Vanilla's own bar for a mob's target.</summary>
    private static bool Fits(Hunter one, Character who)
    {
        // Only mobs are filtered here. Zombies accept any prey.
        if (one.Kind != Kind.Mob) return true;
        // Mobs skip campers who are not fully conscious or who already carry poison-over-time.
        if (!who.data.fullyConscious || who.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.PoisonOverTime, out _))
            return false;
        return MobValid == null || (bool)MobValid.Invoke(one.Body, new object[] { who });
    }

    /// <summary>Reflection-set the target only when it changed; vanilla takes it from here.</summary>
    private static void Aim(Hunter one, Character pick)
    {
        // Compares against the game's own current target, not the last pick. A target the game
        // changed by itself is set back, and an unchanged one costs no reflective call.
        Character before = TargetOf(one);
        one.Target = pick;
        if (before == pick) return;

        try
        {
            if (one.Kind == Kind.Mob && SetMobTarget != null)
                SetMobTarget.Invoke(one.Body, new object[] { pick });
            else if (one.Kind == Kind.Zombie && SetZombieTarget != null)
                SetZombieTarget.Invoke(one.Body, new object[] { pick, 0f });
        }
        catch (System.Exception e)
        {
            // After a failed set, the game's own target search stays in charge. The warning is
            // logged only once per session.
            if (!_aimWarned)
            {
                _aimWarned = true;
                Plugin.Log.LogWarning("[FinalAscent] Crimson Hunt: could not set a target (" + e.GetType().Name + ") - vanilla's search stays.");
            }
        }
    }

    /// <summary>A louder quarry makes the hostile faster.</summary>
    private static void Pace(Hunter one, float loud)
    {
        // Mobs get an absolute speed: base × (1 + 0.7 × loudness), so a loudness of 0.5 gives 1.35
        // times base speed.
        float movement = LoudBoost * loud;
        if (one.Kind == Kind.Mob)
        {
            ((Mob)one.Body).movementSpeed = one.BaseSpeed * (1f + movement);
            one.Boost = movement;
            return;
        }

        // The remaining steered kind is the zombie, whose speed is a shared modifier on its
        // character movement.
        Character figure = one.Figure;
        CharacterMovement motion = figure != null && figure.refs != null ? figure.refs.movement : null;
        if (motion == null || Mathf.Approximately(movement, one.Boost)) return;
        // Adds only the difference from the boost already applied. Moving from 0.35 to 0.14
        // subtracts 0.21, so other changes to movementModifier are kept.
        motion.movementModifier += movement - one.Boost;
        one.Boost = movement;
    }

    // ---------------------------------------------------------------- the HUD bar

    /// <param name="on">This frame reports danger; false fades the bar out.</param>
    private void Hud(bool on)
    {
        Character me = Character.localCharacter;
        bool live = on && me != null && me.data != null && !me.data.dead;

        // Danger is judged every 0.2 s. The shown value eases between judgements.
        if (live && Time.time >= _judge)
        {
            _judge = Time.time + Notice;
            _goal = Danger(me, out _near);
        }
        if (!live) { _goal = 0f; _near = false; }

        // The bar moves at 1.5 per second, so an empty bar fills in about 0.67 s.
        _danger = Mathf.MoveTowards(_danger, _goal, Time.deltaTime * 1.5f);

        bool show = live && (_near || _danger > 0.005f);
        // The bar is not built until it is first needed. If the HUD canvas is not ready, BuildBar
        // fails and is tried again on the next frame.
        if (!show && _hud == null) return;
        if (_hud == null && !BuildBar()) return;

        // Fades at 3 alpha per second. The object is disabled once the bar is fully invisible.
        _fade.alpha = Mathf.MoveTowards(_fade.alpha, show ? 1f : 0f, Time.deltaTime * 3f);
        _hud.SetActive(_fade.alpha > 0.001f);
        _fill.sizeDelta = new Vector2(BarWide * _danger, BarHigh);

        Color colour = Color.Lerp(Calm, Hot, _danger);
        // Above 0.75 the colour pulses up to 35% toward white, unless photosensitive mode is on.
        if (_danger > 0.75f && !FinalAscentThunder.Photosensitive)
            colour = Color.Lerp(colour, Color.white, 0.35f * Mathf.PingPong(Time.time * 3f, 1f));
        _gauge.color = colour;
    }

    /// <summary>Keeps the bar just above the bottom HUD when that is shown.</summary>
    private void LateUpdate()
    {
        // Repositions the bar only while it is visible.
        if (_hud == null || !_hud.activeSelf || _tray == null) return;
        var host = _hud.GetComponentInParent<Canvas>();
        float scale = host != null ? host.rootCanvas.scaleFactor : 1f;
        float rule = FinalAscentBottomHud.TopPixels;
        // Pixel heights are divided by the root canvas scale: a 180 px bottom HUD at scale 1.5
        // puts the bar at 120 + 6 = 126 units. Without that HUD, the bar sits at 26 units.
        float lift = rule > 0f && scale > 0f ? rule / scale + BarGap : BarUp;
        if (!Mathf.Approximately(_tray.anchoredPosition.y, lift))
            _tray.anchoredPosition = new Vector2(0f, lift);
    }

    /// <summary>The danger to the local character: any hostile hunting him, and the nearest
    /// hostiles weighed by how much they would notice him.</summary>
    private static float Danger(Character me, out bool near)
    {
        near = false;
        var hunters = new List<Hunter>();
        var ranges = new List<float>();
        float value = 0f;
        // Distances here stay in world units. Meters appear only in the constants.
        float range = Units(DangerMeters);
        foreach (Hunter one in Hunters)
        {
            if (Spent(one)) continue;

            float distance = Vector3.Distance(Where(one), me.Center);
            bool hunted = TargetOf(one) == me;
            // A hostile hunting the camper counts out to its Reach times the range, so 87.5 m for
            // a scorpion. Traps count only within 8 m.
            float reach = one.Kind == Kind.Trap ? Units(TrapMeters) : range * (hunted ? one.Reach : 1f);
            if (distance > reach) continue;

            // Any hostile in reach shows the bar, even at zero danger.
            near = true;
            if (hunted)
                value = Mathf.Max(value, HuntedLeast + (1f - HuntedLeast) * (1f - distance / reach));
            // Only hostiles within the plain 35 m range are weighed below. They are inserted in
            // order of distance, nearest first.
            if (distance <= range)
            {
                int at = 0;
                while (at < ranges.Count && ranges[at] < distance) at++;
                hunters.Insert(at, one);
                ranges.Insert(at, distance);
            }
        }

        // Shelter zeroes the danger, but `near` stays set, so the bar lingers and drains.
        if (FinalAscentRestPause.Shelters(me)) return 0f;

        for (int i = 0; i < hunters.Count && i < Judged; i++)
        {
            // A hostile at 17.5 m with interest 0.6 gives 0.5^0.8 ≈ 0.57 × (0.25 + 0.75 × 0.5) ≈
            // 0.36. Nearness weighs most, and interest of 1.2 or more counts in full.
            float near1 = Mathf.Pow(Mathf.Clamp01(1f - ranges[i] / range), 0.8f);
            float heard = Interest(me, Eye(hunters[i]), hunters[i].Reach, out _);
            value = Mathf.Max(value, near1 * (DangerFloor + (1f - DangerFloor) * Mathf.Clamp01(heard / DangerFull)));
        }
        return Mathf.Clamp01(value);
    }

    /// <summary>Built lazily under vanilla's HUD canvas.</summary>
    private bool BuildBar()
    {
        GUIManager gui = GUIManager.instance;
        if (gui == null || gui.hudCanvas == null) return false;

        // A full-screen holder under the game's HUD canvas. Its CanvasGroup fades the bar and
        // never catches clicks.
        _hud = FinalAscentUiKit.Node("FA_CrimsonDanger", gui.hudCanvas.transform);
        RectTransform canvas = FinalAscentUiKit.Rect(_hud);
        canvas.anchorMin = Vector2.zero; canvas.anchorMax = Vector2.one;
        canvas.offsetMin = Vector2.zero; canvas.offsetMax = Vector2.zero;
        _fade = _hud.AddComponent<CanvasGroup>();
        _fade.blocksRaycasts = false;
        _fade.interactable = false;
        _fade.alpha = 0f;

        GameObject tray = FinalAscentUiKit.Node("Danger", _hud.transform);
        var mat = tray.AddComponent<Image>();
        mat.color = new Color(0f, 0f, 0f, 0.55f);
        mat.raycastTarget = false;

        // A dark tray anchored at the bottom centre, 2 units larger than the fill on every side.
        // LateUpdate moves it up.
        _tray = FinalAscentUiKit.Rect(tray);
        _tray.anchorMin = new Vector2(0.5f, 0f);
        _tray.anchorMax = new Vector2(0.5f, 0f);
        _tray.pivot = new Vector2(0.5f, 0f);
        _tray.sizeDelta = new Vector2(BarWide + 4f, BarHigh + 4f);
        _tray.anchoredPosition = new Vector2(0f, BarUp);

        GameObject fill = FinalAscentUiKit.Node("Fill", tray.transform);
        _gauge = fill.AddComponent<Image>();
        _gauge.raycastTarget = false;
        // The fill grows rightward from a 2-unit inset, and Hud sets its width to 360 × danger.
        _fill = FinalAscentUiKit.Rect(fill);
        _fill.anchorMin = new Vector2(0f, 0.5f);
        _fill.anchorMax = new Vector2(0f, 0.5f);
        _fill.pivot = new Vector2(0f, 0.5f);
        _fill.anchoredPosition = new Vector2(2f, 0f);
        _fill.sizeDelta = new Vector2(0f, BarHigh);
        return true;
    }

    // ---------------------------------------------------------------- the Scoutmaster

    /// <summary>Longer calm between hunts when the blood weather is permanent and extreme.</summary>
    private static float CalmScale
        => !FinalAscentPerma.Is("blood") || !FinalAscentWeather.RunsExtreme("blood") ? 1f : PermaCalm;

    /// <summary>
    /// The chance that a due hunt actually starts. FinalAscentFierce chooses one of the four values
    /// for the blood weather.
    /// </summary>
    private static float ScoutChance => FinalAscentFierce.Pick("blood", 0.4f, 0.6f, 0.7f, 0.8f);

    /// <summary>
    /// Offline play counts as host.
    /// </summary>
    private static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>The host has the Scoutmaster on a hunt of ours.</summary>
    internal static bool Forcing => _scoutPrey != null && On && Host;

    private static void Summons(bool on)
    {
        // The Scoutmaster asset is preloaded on every client except at the airport.
        if (on && !FinalAscentPlace.AtAirport()) FinalAscentScoutHunt.Preload();
        // Non-hosts hold no schedules, so a client that becomes host later starts its timers
        // fresh.
        if (!Host)
        {
            _scoutDue = -1f;
            _ballDue = -1f;
            _scoutPrey = null;
            _scoutBrought = -1;
            Balls.Clear();
            return;
        }
        if (!on)
        {
            // Throttled to the tick.
            if (Time.time < _summonsTick) return;
            _summonsTick = Time.time + TickEvery;
            _scoutDue = -1f;
            _ballDue = -1f;
            BallsOut();
            // A hunt in progress ends, unless he is mid-throw, in which case it is retried on a
            // later tick.
            if (_scoutPrey != null && !IsThrowing(Primary()))
            {
                if (Taken()) ScoutDrop("someone else needs him");
                else ScoutEnd("the hunt is over");
            }
            ScoutChores(false);
            return;
        }
        ScoutChores(true);
        Scout();
        Ghosts();
    }

    /// <summary>Another event already uses the Scoutmaster.</summary>
    private static bool Taken() => FinalAscentScoutWatch.On || FinalAscentScoutWatch.Finale || FinalAscentDarkSky.Wanted;

    /// <summary>Somewhere or sometime a hunt must not be staged.</summary>
    private static bool ScoutBusy()
        => Taken() || FinalAscentPlace.AtAirport() || FinalAscentScoutHunt.BlockedFor("blood")
        || ForcedUntil == null;

    private static Scoutmaster Primary()
    {
        return Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster him) ? him : null;
    }

    /// <summary>
    /// Writes a private Scoutmaster field, doing nothing when either the Scoutmaster or the field
    /// is missing.
    /// </summary>
    private static void Poke(Scoutmaster him, System.Reflection.FieldInfo field, object value)
    {
        if (him != null && field != null) field.SetValue(him, value);
    }

    /// <summary>Whether the Scoutmaster is mid-throw.</summary>
    private static bool IsThrowing(Scoutmaster him)
        => him != null && Throwing != null && Throwing.GetValue(him) is bool throwing && throwing;

    /// <summary>The Scoutmaster's business after a hunt: sending him far away, clearing his
    /// target, removing one we brought, and taking over one brought by a previous host.</summary>
    private static void ScoutChores(bool on)
    {
        float now = Time.time;
        var him = Primary();

        // An away is scheduled and has come due.
        if (_scoutAway >= 0f && now >= _scoutAway)
        {
            // He is never teleported mid-throw. The check is retried every half second instead.
            if (him != null && IsThrowing(him)) { _scoutAway = now + 0.5f; }
            else
            {
                _scoutAway = -1f;
                if (him != null && !Taken())
                {
                    // TpCounter is set before TeleportFarAway, and the chill comes after it, so he
                    // stays idle for 20 s.
                    Poke(him, TpCounter, 10f);
                    him.TeleportFarAway();
                    Poke(him, Chill, ScoutChill);
                }
            }
        }

        // His forced target has run out: clear it.
        if (_scoutClear >= 0f && now >= _scoutClear)
        {
            // Runs once the last forced window (8 s plus 0.5 s) has passed. The target is cleared
            // only if no new hunt has begun and no other event has taken him.
            _scoutClear = -1f;
            var view = him != null ? him.GetComponent<PhotonView>() : null;
            if (view != null && _scoutPrey == null && !Taken())
                view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, -1, 0f);
        }

        // One we brought is removed once he has been sent away.
        if (_scoutRemove >= 0f && now >= _scoutRemove && _scoutPrey == null && _scoutAway < 0f && !Taken())
        {
            _scoutRemove = -1f;
            ScoutRemove();
        }

        // A Scoutmaster brought by a previous host in this room is ours to take over.
        if (_scoutBrought < 0 && now >= _scoutAdopt)
        {
            // Looks for a remembered Scoutmaster every 2 s, and only while this host owns none.
            _scoutAdopt = now + 2f;
            int claimed = FinalAscentBroughtScout.Recall(ScoutRoomKey);
            if (claimed >= 0)
            {
                _scoutBrought = claimed;
                if (on)
                {
                    Plugin.Log.LogInfo($"{Tag} Crimson Hunt: took over the Scoutmaster brought by the old host (number {claimed}).");
                    // While the hunt is on, the adopted Scoutmaster goes through the same away,
                    // clear and remove steps as after a normal hunt.
                    _scoutAway = now;
                    _scoutClear = now + ScoutForced + 0.5f;
                    _scoutRemove = now + ScoutRemoveAfter;
                    return;
                }
                // With the hunt off, he is removed on the next pass. The removal check for this
                // pass has already run.
                _scoutRemove = now;
            }
        }
    }

    /// <summary>Starts a Scoutmaster hunt on the loudest camper now and then, or keeps one going.</summary>
    private static void Scout()
    {
        float now = Time.time;

        if (_scoutPrey != null) { ScoutHunt(); return; }

        // The first call only sets the first due time, 45–90 s ahead.
        if (_scoutDue < 0f)
        {
            _scoutDue = now + Random.Range(ScoutFirstMin, ScoutFirstMax);
            return;
        }
        // No new hunt starts while a send-away or a removal is still pending.
        if (now < _scoutDue || _scoutAway >= 0f || _scoutRemove >= 0f) return;
        // The next due time is set before the busy check and the chance roll, so a failed roll
        // waits a full calm of 60–120 s, or 120–240 s when permanent.
        _scoutDue = now + Random.Range(ScoutCalmMin, ScoutCalmMax) * CalmScale;

        if (ScoutBusy() || Random.value >= ScoutChance) return;
        Character prey = Pick();
        // With nobody to chase, the check is retried in 10 s instead of after a full calm.
        if (prey == null) { _scoutDue = now + 10f; return; }

        Scoutmaster him = Primary();
        // If no Scoutmaster stands, one is spawned. If that fails, this due time is lost.
        if (him == null) him = ScoutBring(prey);
        if (him == null) return;

        _scoutPrey = prey;
        _scoutUntil = now + ScoutHuntFor;
        _scoutThrew = false;
        _scoutClear = -1f;
        // Cancels any chill left over from a send-away, so he acts at once.
        Poke(him, TpCounter, 10f);
        Poke(him, Chill, 0f);
        ScoutForce(him, prey);
        Summoned(269);

        Plugin.Log.LogInfo($"{Tag} Crimson Hunt: the Scoutmaster hunts '{prey.characterName}' (loudness {Loud(prey):0.00}).");
    }

    private static void Summoned(int kind)
    {
        // Every summons files the shared deed and then one specific to what was summoned.
        FinalAscentWeatherApi.Deed("x.blood", 204, 1f);
        FinalAscentWeatherApi.Deed("x.blood", kind, 1f);
    }

    /// <summary>Keeps a hunt going, turns to a clearly louder camper, and ends it when there is
    /// nothing left to chase.</summary>
    private static void ScoutHunt()
    {
        var him = Primary();
        var prey = _scoutPrey;

        // If he has vanished, the hunt is dropped without a calm or any cleanup.
        if (him == null) { _scoutPrey = null; return; }
        // A throw seen here sets the flag. The next tick after the throw ends the hunt.
        if (IsThrowing(him)) { _scoutThrew = true; return; }
        if (Taken()) { ScoutDrop("someone else needs him"); return; }
        if (ScoutBusy()) { ScoutEnd("he is not allowed here"); return; }
        if (prey == null || prey.data == null || prey.data.dead || prey.data.fullyPassedOut)
        { ScoutEnd("he got his prey"); return; }
        if (_scoutThrew) { ScoutEnd($"he threw '{prey.characterName}'"); return; }

        // While he is holding the prey, shelter, timeout and switching are all skipped, so a grab
        // is never cut short.
        bool safe = FinalAscentScoutmasterSafe.Holding(him, prey);
        if (!safe && FinalAscentWeatherApi.Spares(prey, "blood")) { ScoutEnd($"'{prey.characterName}' is sheltered"); return; }
        if (!safe && Time.time >= _scoutUntil) { ScoutEnd("time is up"); return; }

        if (!safe)
        {
            Character best = Pick();
            // Switches only to a clearly louder camper: against prey at 0.2, the rival needs more
            // than 0.55.
            if (best != null && best != prey && Loud(best) > Loud(prey) + ScoutLouder)
            {
                Plugin.Detail($"[FinalAscent] Crimson Hunt: the Scoutmaster turns to the louder '{best.characterName}'.");
                _scoutPrey = best;
                ScoutForce(him, best);
                return;
            }
        }
        // Renewed every 3 s, while each force lasts 8 s, so the target never lapses during a hunt.
        if (Time.time >= _scoutRenew) ScoutForce(him, prey);
    }

    /// <summary>Forces the Scoutmaster's target onto the prey for a while.</summary>
    private static void ScoutForce(Scoutmaster him, Character prey)
    {
        _scoutRenew = Time.time + ScoutRenew;
        var view = him.GetComponent<PhotonView>();
        // Sends the target as a view ID to all clients, with the forced duration in seconds.
        if (view != null && prey.photonView != null)
            view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, prey.photonView.ViewID, ScoutForced);
    }

    /// <summary>Ends the hunt: a calm follows, he lets go of anyone held and is sent away.</summary>
    private static void ScoutEnd(string why)
    {
        _scoutPrey = null;
        _scoutThrew = false;
        var him = Primary();
        float now = Time.time;
        float calm = CalmScale;
        // Pushes the next hunt out to at least a full calm from now, and leaves a later due time
        // as it is.
        if (_scoutDue < now + ScoutCalmMin * calm) _scoutDue = now + Random.Range(ScoutCalmMin, ScoutCalmMax) * calm;
        Plugin.Log.LogInfo($"{Tag} Crimson Hunt: the Scoutmaster's hunt ends - {why}.");
        if (him == null) return;

        var arm = him.GetComponent<Character>();
        // Whoever he is holding is let go on all clients.
        if (arm != null && arm.data != null && arm.data.grabJoint != null && arm.refs != null && arm.refs.view != null)
            arm.refs.view.RPC("RPCA_GrabUnattach", RpcTarget.All);
        Poke(him, ForcedUntil, 0f);
        var view = him.GetComponent<PhotonView>();
        if (view != null) view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, -1, 0f);

        // After the hunt he is sent away after 0.6 s, his target is cleared after 8.5 s, and a
        // Scoutmaster this code brought is removed after 4.5 s. ScoutChores delays removal until
        // the send-away has run.
        _scoutClear = now + ScoutForced + 0.5f;
        _scoutAway = now + ScoutAwayAfter;
        if (_scoutBrought >= 0) _scoutRemove = now + ScoutRemoveAfter;
    }

    /// <summary>Hands the Scoutmaster over to another event without sending him away.</summary>
    private static void ScoutDrop(string why)
    {
        _scoutPrey = null;
        _scoutThrew = false;
        Plugin.Log.LogInfo($"{Tag} Crimson Hunt: the Scoutmaster's hunt ends - {why}.");
        // Unlike ScoutEnd, this neither clears his target nor sends him away, since the other
        // event now drives him. A Scoutmaster this code brought is still removed later.
        if (_scoutBrought >= 0) _scoutRemove = Time.time + ScoutRemoveAfter;
    }

    /// <summary>Instantiates a Scoutmaster as a room object when none is standing.</summary>
    private static Scoutmaster ScoutBring(Character near)
    {
        if (!PhotonNetwork.InRoom) return null;
        try
        {
            // Spawned 300 units along the world z axis from the prey.
            var spot = near.Center + new Vector3(0f, 0f, 300f);
            // A room object is owned by the room rather than this player, which is what lets a
            // later host adopt it through the remembered ID.
            var made = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", spot, Quaternion.identity, 0);
            if (made == null) return null;

            var brought = made.GetComponent<Character>();
            if (brought != null && brought.data != null) brought.data.spawnPoint = made.transform;
            var view = made.GetComponentInChildren<PhotonView>(true);
            // The ID is remembered under the room key so a later host can take him over.
            _scoutBrought = view != null ? view.ViewID : -1;
            FinalAscentBroughtScout.Remember(ScoutRoomKey, _scoutBrought);
            Plugin.Detail($"{Tag} Crimson Hunt: Scoutmaster placed (number {_scoutBrought}).");
            return made.GetComponent<Scoutmaster>();
        }
        catch (System.Exception e)
        {
            if (!_scoutWarned)
            {
                _scoutWarned = true;
                Plugin.Log.LogWarning("[FinalAscent] Crimson Hunt: the Scoutmaster could not be placed (" + e.GetType().Name + ": " + e.Message + ").");
            }
            return null;
        }
    }

    /// <summary>Removes the Scoutmaster we brought.</summary>
    private static void ScoutRemove()
    {
        int id = _scoutBrought;
        // The ID is cleared first, so a repeated call does nothing. Only the master client
        // destroys him, but the remembered ID is forgotten either way.
        _scoutBrought = -1;
        if (id < 0) return;
        var view = PhotonView.Find(id);
        if (view != null && PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.Destroy(view.gameObject);
            Plugin.Detail($"{Tag} Crimson Hunt: brought Scoutmaster removed (number {id}).");
        }
        FinalAscentBroughtScout.Forget(ScoutRoomKey, id);
    }

    /// <summary>The loudest unspared camper; when nobody is loud enough, a random one.</summary>
    private static Character Pick()
    {
        Character best = null;
        float loudest = PickLoud;
        // Counts every unspared camper, loud or not, for the random fallback.
        int quiet = 0;
        for (int i = 0; i < Prey.Count; i++)
        {
            Character who = Prey[i];
            if (who == null || FinalAscentWeatherApi.Spares(who, "blood")) continue;
            quiet++;
            float heard = Loud(who);
            // Only loudness above 0.05 can win. Ties keep the earlier camper.
            if (heard > loudest) { loudest = heard; best = who; }
        }
        if (best != null || quiet == 0) return best;

        // Uniform over the unspared campers: with three of them, fork 1 returns the second.
        int fork = Random.Range(0, quiet);
        for (int i = 0; i < Prey.Count; i++)
        {
            Character who = Prey[i];
            if (who == null || FinalAscentWeatherApi.Spares(who, "blood")) continue;
            if (fork-- == 0) return who;
        }
        return null;
    }

    /// <summary>Ends every ball still out.</summary>
    private static void BallsOut()
    {
        if (Balls.Count == 0) return;
        foreach (Peak.GhostBall ball in Balls)
        {
            // Setting the lifetime to zero on balls this client owns ends them. The list is then
            // cleared.
            if (ball != null && ball.photonView != null && ball.photonView.IsMine) ball.lifetime = 0f;
        }
        Balls.Clear();
    }

    /// <summary>Ghost balls on a timer, host only: a ball appears a little way from a camper,
    /// somewhere not sheltered and in his line of sight.</summary>
    private static void Ghosts()
    {
        float now = Time.time;
        if (_ballDue < 0f)
        {
            // The first call only sets the first due time.
            _ballDue = now + Random.Range(BallFirstMin, BallFirstMax);
            return;
        }
        if (now < _ballDue) return;

        // The next due time is set before the cap check, so when two balls are out the next try
        // waits a full interval.
        _ballDue = now + Random.Range(BallEveryMin, BallEveryMax);
        Balls.RemoveAll(ball => ball == null);
        if (Balls.Count >= BallsMost) return;

        Character prey = Pick();
        if (prey == null) return;

        for (int attempt = 0; attempt < BallTries; attempt++)
        {
            Vector3 bearing = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
            Vector3 spot = prey.Center + bearing * Random.Range(BallNear, BallFar)
                                       + Vector3.up * Random.Range(BallRiseMin, BallRiseMax);
            // Rejects spots within 4 of a sheltered ball area, and spots the prey could not see
            // from his head past terrain.
            if (FinalAscentKeptBalls.Sheltered(spot, 4f)
                || Physics.Linecast(prey.Head, spot, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;

            Peak.GhostBall ball = FinalAscentWispSwarm.Conjure(spot, FinalAscentFierce.Of("blood"));
            if (ball != null)
            {
                Balls.Add(ball);
                Summoned(270);
                Plugin.Detail($"[FinalAscent] Crimson Hunt: a ghost ball appears near '{prey.characterName}'.");
            }
            // The first acceptable spot ends the attempt, even if Conjure returned null.
            return;
        }
    }

    private sealed class Hunter
    {
        internal Component Body;
        internal Kind Kind;
        internal PhotonView View;
        internal int Id;
        /// <summary>
        /// Figure is set only for zombies. Target is the last pick Choose made, compared on the
        /// next pass.
        /// </summary>
        internal Character Figure;
        internal Character Target;
        internal float BaseSpeed;
        /// <summary>
        /// The speed fraction currently applied. Pace subtracts it again before applying a new one.
        /// </summary>
        internal float Boost;
        internal Glow Glow;
        /// <summary>
        /// -1 while the quarry is noticed. Otherwise it is the time the quarry was first missed.
        /// </summary>
        internal float LostSince = -1f;
        /// <summary>
        /// 1, or 2.5 for scorpions. It scales senses, the distance scale and the danger reach.
        /// </summary>
        internal float Reach = 1f;
    }

    /// <summary>Master client side of the voice reports: accepted only from the owner of the view.</summary>
    private sealed class Ear : IOnEventCallback
    {
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != VoiceEvent) return;
            int[] data = photonEvent.CustomData as int[];
            // The code, the payload shape and the check value must all match.
            if (data == null || data.Length != 3 || data[0] != Magic) return;

            PhotonView view = PhotonView.Find(data[1]);
            // The sender must own the view, so a client can only report its own character's voice.
            if (view == null || view.OwnerActorNr != photonEvent.Sender) return;
            Reported[data[1]] = Mathf.Clamp01(data[2] / 1000f);
            ReportedAt[data[1]] = Time.time;
        }
    }

    /// <summary>A pulsing red light and halo on a hunting hostile; only the nearest few lights
    /// are enabled.</summary>
    private sealed class Glow : MonoBehaviour
    {
        /// <summary>
        /// Light range in meters, peak intensity, and the nearest 16 glows within 45 m of the
        /// camera that may light.
        /// </summary>
        private const float Range = 5f;
        private const float Shine = 2.2f;
        private const float LampMeters = 45f;
        private const int LampsMost = 16;

        private static readonly List<Glow> All = new List<Glow>();
        private static readonly List<Glow> Ranked = new List<Glow>();
        /// <summary>
        /// Sorts by squared distance, which ranks the same as true distance without square roots.
        /// </summary>
        private static readonly System.Comparison<Glow> Nearer = (a, b) => a._far.CompareTo(b._far);
        private static int _rankedFrame = -1;
        private static readonly Color Red = new Color(1f, 0.08f, 0.05f, 1f);
        private static readonly Color HaloRed = new Color(1f, 0.1f, 0.06f, 0.4f);
        private static Material _glow;
        private static Sprite _halo;

        private float _far;
        private bool _lampOk;
        private System.Func<Vector3> _where;
        private Light _lamp;
        private SpriteRenderer _ring;
        private float _shown;
        private bool _fading;

        internal static Glow Dress(GameObject body, System.Func<Vector3> where)
        {
            var holder = new GameObject("FA_CrimsonGlow");
            // The glow is parented to the body, so it is destroyed along with it.
            holder.transform.SetParent(body.transform, false);
            Glow glow = holder.AddComponent<Glow>();
            glow._where = where;
            glow._lamp = holder.AddComponent<Light>();
            glow._lamp.type = LightType.Point;
            glow._lamp.color = Red;
            glow._lamp.range = Units(Range);
            glow._lamp.shadows = LightShadows.None;
            // The light starts dark, and LateUpdate brings it up as it fades in.
            glow._lamp.intensity = 0f;

            Material look = Look();
            // The halo is skipped when the sprite shader is missing, and only the light is shown.
            if (look != null)
            {
                var halo = new GameObject("Halo");
                halo.transform.SetParent(holder.transform, false);
                halo.transform.localScale = Vector3.one * Units(1.8f);
                glow._ring = halo.AddComponent<SpriteRenderer>();
                glow._ring.sprite = Halo();
                glow._ring.sharedMaterial = look;
                glow._ring.color = Color.clear;
                glow._ring.shadowCastingMode = ShadowCastingMode.Off;
            }
            return glow;
        }

        internal void Fade()
        {
            // Fading is one-way. LateUpdate destroys the glow once it has dimmed out.
            _fading = true;
        }

        private void OnEnable()
        {
            // OnEnable and OnDisable keep the shared registry that Rank walks.
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private static void Rank(Vector3 eye)
        {
            // Every glow calls Rank from its own LateUpdate, so the frame-count guard makes only
            // the first call each frame do the work.
            if (_rankedFrame == Time.frameCount) return;
            _rankedFrame = Time.frameCount;
            Ranked.Clear();
            float most = Units(LampMeters);
            most *= most;
            for (int i = 0; i < All.Count; i++)
            {
                Glow glow = All[i];
                glow._lampOk = false;
                glow._far = (glow.transform.position - eye).sqrMagnitude;
                if (glow._far < most) Ranked.Add(glow);
            }
            // Sorting is needed only when more than 16 glows are in range. Otherwise all of them
            // may light.
            if (Ranked.Count > LampsMost) Ranked.Sort(Nearer);
            for (int i = 0; i < Ranked.Count && i < LampsMost; i++)
                Ranked[i]._lampOk = true;
        }

        private void LateUpdate()
        {
            // Glows also fade on their own when the hunt ends.
            if (!_fading && !On) _fading = true;
            // Moves one unit per second, so a full fade in or out takes a second.
            _shown = Mathf.MoveTowards(_shown, _fading ? 0f : 1f, Time.deltaTime);
            if (_fading && _shown <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 at = _where != null ? _where() : transform.position;
            // A zero position from Where means the body is gone, so the glow stays where it is as
            // it fades.
            if (at != Vector3.zero)
                transform.position = at + Vector3.up * Units(0.3f);

            // Pulses between 0.7 and 1.0, with the phase offset by instance ID so neighbouring
            // glows do not pulse in step.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 2.5f + GetInstanceID());
            Transform cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
            // With no camera, ranking is skipped and every lamp stays on.
            bool lampOn = true;
            if (cam != null)
            {
                Rank(cam.position);
                lampOn = _lampOk;
            }
            _lamp.enabled = lampOn;
            _lamp.intensity = Shine * _shown * pulse;

            if (_ring != null)
            {
                Color colour = HaloRed;
                colour.a *= _shown * pulse;
                _ring.color = colour;
                if (cam != null)
                    _ring.transform.rotation = Quaternion.LookRotation(_ring.transform.position - cam.position);
            }
        }

        private static Material Look()
        {
            // One material is shared by every halo and created on first use.
            if (_glow != null) return _glow;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            _glow = new Material(shader) { name = "FA_CrimsonGlow" };
            return _glow;
        }

        private static Sprite Halo()
        {
            if (_halo != null) return _halo;
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps each pixel centre to [-1, 1]. Alpha is (1 − r)², so the centre is 1,
                    // half radius is 0.25 and the edge is 0.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    float fall = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, fall * fall));
                }
            }
            texture.Apply();
            // At 64 pixels per unit the sprite is one unit wide. Dress scales it to 1.8 m.
            _halo = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            return _halo;
        }
    }

    /// <summary>
    /// Only Mob and Zombie are ever steered. Trap is the fallback kind for any other component
    /// passed to Track.
    /// </summary>
    private enum Kind
    {
        Mob,
        Zombie,
        Frog,
        Trap,
    }
}
