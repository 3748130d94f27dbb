/*
 * Runs a zombie mode that the host decides, during the extreme spore weather of a run. The master
 * client keeps one room custom property holding a stamp, the actor numbers of zombie players and a
 * count of raised mushroom zombies. Every client reads that property each frame and mirrors the
 * zombie set locally. Clients reach the host through a three-int Photon event, asking to turn or
 * to be cured or announcing a bite or a lunge, and the host answers turn and cure requests only by
 * rewriting the property. Each client then blasts its own body once per stamp, turns it into a
 * zombie or back, drives the lunge, and restyles every zombie body, the camera, the stamina bar
 * and a bite prompt; Install must run once to create the persistent component and register the
 * event listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;

namespace TrueFinalAscent
{
    // SPORE BLOOM - while the fierce spore weather holds in a run, the host picks one living scout
    // to start as a zombie and raises mushroom zombies (FinalAscentSporeCloud). The room property
    // RoomKey carries the state: a stamp, the zombie players' actors and the number of mushroom
    // zombies raised. A blast at the start adds spores to every living scout; a scout who dies of
    // spores or is bitten asks the host to turn. Zombies lunge and bite, carry nothing, see in gray,
    // and turn back - billed curse and hunger - when the bloom ends.
    internal sealed class FinalAscentSporeBloom : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// The weather key this feature answers to: it is compared with the applied weather and
        /// passed to the difficulty pick, status, spare and mute helpers.
        /// </summary>
        internal const string Key = "spores";

        /// <summary>
        /// Name of the room custom property. Its string value has the form Parse reads and Write
        /// builds, and a null or missing value means no bloom.
        /// </summary>
        internal const string RoomKey = "APXESPZ";

        /// <summary>
        /// Granularity of spore and hunger amounts: the blast roll is a whole number of these
        /// steps, and the bill's hunger is floored to whole steps.
        /// </summary>
        private const float Step = 0.025f;
        private const float BlastLate = 10f;           // how long after the stamp the blast may still land
        private const float BackCurse = 0.05f;         // the curse for turning back
        private const float BackHunger = 0.30f;        // the hunger for turning back
        private const float HungerPerBite = 0.10f;     // each bite a zombie scored = 10% less hunger
        /// <summary>
        /// The hunger level Bill never pushes past; a scout already at or above it owes no hunger.
        /// </summary>
        private const float HungerCap = 0.50f;
        /// <summary>
        /// Longest time, in unscaled seconds, that DeathTick keeps a body dying of spores at the
        /// edge while it waits for the host's answer.
        /// </summary>
        private const float DeathHold = 8f;
        /// <summary>
        /// The death timer value a dying body is pinned to. It is also the status-sum threshold: a
        /// body whose statuses other than spores sum below it counts as pushed over by spores.
        /// </summary>
        private const float DeathHeld = 0.99f;
        private const float BiteInjury = 0.20f;        // the injury on a bitten player
        private const float BiteStun = 3f;             // the stun on a bitten player
        private const float BiteReach = 1f;            // the bite distance
        private const float LungeTime = 0.9f;          // how long one lunge pins the running direction
        private const float LungePush = 20f;           // the launch: one burst of force along the look
        private const float PushTime = 0.2f;           // how long the burst is re-applied each fixed step
        private const float LungeRest = 2.5f;          // the fall a lunge ends in
        private const float LungeGap = 1f;             // and one second more before the next jump
        internal const float ClimbShare = 0.5f;
        private const float KeepSum = 0.9f;

        /// <summary>
        /// Minimum unscaled gap between two passed-out turn requests sent by Ask.
        /// </summary>
        private const float AskEvery = 2f;
        private const float DecideEvery = 0.25f;       // how often the host looks at the room
        private const float EchoWait = 3f;             // how long a host write is trusted before the room echoes it
        private const float AdoptWait = 1f;            // how long a taken-over bloom waits before it is judged
        /// <summary>
        /// Photon event code for this feature's messages; Ear ignores events with any other code.
        /// </summary>
        private const byte EventCode = 174;
        private const int Magic = 0x53504F52;          // "SPOR"

        /// <summary>
        /// Message kinds carried in the event's second int; Heard dispatches on them.
        /// </summary>
        private const int AskTurn = 1;
        private const int AskBite = 2;
        private const int AskLunge = 3;
        private const int AskCure = 4;
        /// <summary>
        /// Turn reasons sent as the argument of AskTurn. The host uses them only to pick the
        /// wording of its log line.
        /// </summary>
        private const int TurnPassedOut = 0;
        private const int TurnBitten = 1;
        private const int TurnDied = 2;

        /// <summary>
        /// Seconds since the current bloom's stamp on the weather clock, or -1 while no bloom is
        /// live on this client.
        /// </summary>
        internal static double BlastAge
        {
            get
            {
                if (!_live) return -1.0;
                return FinalAscentWeatherCycle.Elapsed(_liveStamp);
            }
        }

        /// <summary>
        /// True while the applied weather is the spores one at its extreme setting. The host starts
        /// and ends the bloom on it, and clients check it before asking to turn.
        /// </summary>
        internal static bool Blooming =>
            FinalAscentWeather.Applied == Key && FinalAscentWeather.AppliedExtreme;

        /// <summary>
        /// Unscaled seconds a pending bite may wait for its victim to show up in the zombie list;
        /// after that Landed drops it without counting a victim.
        /// </summary>
        private const float BiteLands = 10f;           // a bite still counts this long after

        /// <summary>
        /// The single component created by Install; a second Install returns early because this is
        /// set.
        /// </summary>
        private static FinalAscentSporeBloom _instance;

        /// <summary>
        /// Unscaled time until which Current serves the host's own last write instead of the room;
        /// -1 when nothing is awaited.
        /// </summary>
        private static float _pendingUntil = -1f;
        /// <summary>
        /// Unscaled time at which Keep checks a bloom inherited by a new host; -1 when no check is
        /// due.
        /// </summary>
        private static float _adoptAt = -1f;
        /// <summary>
        /// Actor numbers of zombie players, rebuilt from the room state every frame by Mirror;
        /// empty while no bloom is live.
        /// </summary>
        private static readonly HashSet<int> Zombies = new HashSet<int>();

        /// <summary>
        /// True from Enter until Leave, while the local scout is held as a zombie.
        /// </summary>
        internal static bool SelfZombie { get; private set; }

        /// <summary>
        /// Unscaled time gathered since the last Decide; it is reset to zero each time Decide runs.
        /// </summary>
        private float _decideClock;
        /// <summary>
        /// Stamp of the state last mirrored, read by BlastAge.
        /// </summary>
        private static double _liveStamp;

        /// <summary>
        /// The last state this client wrote as host, which Current returns during the echo wait.
        /// </summary>
        private static State _mine;
        /// <summary>
        /// Last raw property string seen and its parsed state, so Current parses only when the
        /// string changes.
        /// </summary>
        private static string _rawSeen;
        private static State _roomSeen;
        /// <summary>
        /// Whether the previous Decide ran as host. A switch from false to true while a bloom
        /// exists marks a takeover.
        /// </summary>
        private static bool _wasWriter;

        private static double _blasted = double.NaN;   // the stamp of the last blast this client dressed for
        private static Character _self;                // my body while I am a zombie
        /// <summary>
        /// Whether Enter switched infinite stamina on, so Leave knows to restore it.
        /// </summary>
        private static bool _stamSet;
        /// <summary>
        /// _unequipAt and _riseAt throttle Hold's unequip and rise. _askedAt is the last time a
        /// turn or cure request went out; Ask, Refuse and DeathTick share it, and it starts far in
        /// the past so a first request goes out at once.
        /// </summary>
        private static float _unequipAt, _riseAt, _askedAt = -100f;
        private static readonly HashSet<int> Victims = new HashSet<int>();  // the actors my bite turned
        private static readonly Dictionary<int, float> Pending = new Dictionary<int, float>();  // bitten actors, until they turn

        /// <summary>
        /// Unscaled time at which the current rescue window opened in Refuse; -1 when none is open.
        /// </summary>
        private static float _refuseSince = -1f;
        /// <summary>
        /// Set when DeathTick asks to turn for a spore death. Refuse opens its rescue window only
        /// while this is set and the body is up again.
        /// </summary>
        private static bool _askedDeath;
        /// <summary>
        /// Unscaled time at which DeathTick began holding the current spore death; -1 when no hold
        /// is running.
        /// </summary>
        private static float _dyingSince = -1f;
        /// <summary>
        /// Game time at which the current lunge window closes; -1 after Enter and Leave. Lunge
        /// keeps working on any positive value until it has sent the fall.
        /// </summary>
        private static float _lungeUntil = -1f;

        /// <summary>
        /// Key given to the weather API's Deed call and used as the From scope when the
        /// turning-back bill is charged.
        /// </summary>
        private const string XKey = "x.spores";

        /// <summary>
        /// Set while DeathTick holds a spore death. It keeps Ask quiet, and it lets Enter clear
        /// every status instead of shedding some.
        /// </summary>
        private static bool _diedOfSpores;
        /// <summary>
        /// Game time before which no new lunge may start: the end of the fall plus the gap.
        /// </summary>
        private static float _readyAt;
        /// <summary>
        /// The stages of one lunge: a jump waiting for the next input read, the push started, the
        /// fall sent, the bite landed. Steer clears all four when a lunge begins.
        /// </summary>
        private static bool _jumpNow, _pushed, _fell, _bit;

        /// <summary>
        /// Resources name of the spore burst prefab, used both for the blast puffs and the curing
        /// puff.
        /// </summary>
        private const string PuffName = "VFX_SporeExploExploEdibleSpawn_NoKnockback";

        /// <summary>
        /// Name of the child object on the zombie template whose one-shot sounds Attack collects.
        /// </summary>
        private const string AttackName = "SFX Zombie Attack";
        /// <summary>
        /// _template is fetched from the spore cloud and retried at most every ten unscaled seconds
        /// while missing. _attackOf and _attack cache the attack sounds found on that template.
        /// </summary>
        private static MushroomZombie _template;
        private static float _templateRetry;
        private static MushroomZombie _attackOf;
        private static SFX_Instance[] _attack;
        /// <summary>
        /// Bounds in seconds of the random interval between idle growls, and how long a lunge holds
        /// a zombie's mouth open.
        /// </summary>
        private const float GruntLeast = 8f, GruntMost = 16f, MouthOpen = 1.1f;

        /// <summary>
        /// Parsed form of the room property. The default value, with Any false, stands for no
        /// bloom; Raised is the number of mushroom zombies the host counts as raised.
        /// </summary>
        private struct State
        {
            internal bool Any;
            internal double Stamp;
            internal int[] Actors;
            internal int Raised;

            internal bool Has(int actor)
            {
                // Linear search of the actor list; false when there is no bloom or no list.
                if (!Any || Actors == null) return false;
                for (int i = 0; i < Actors.Length; i++)
                    if (Actors[i] == actor) return true;
                return false;
            }
        }

        /// <summary>
        /// Photon callback registered by Install. It hands a well-formed message from any client to
        /// Heard, together with the sender's actor number.
        /// </summary>
        private sealed class Ear : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent)
            {
                if (photonEvent.Code != EventCode) return;
                int[] data = photonEvent.CustomData as int[];
                // Only a payload of exactly three ints that starts with Magic is accepted, so
                // other payloads on this code are dropped.
                if (data == null || data.Length != 3 || data[0] != Magic) return;
                Heard(data[1], data[2], photonEvent.Sender);
            }
        }

        /// <summary>
        /// Per-body record of what Up changed, so Down can undo it: original skin colors stored
        /// parallel to Skins, the eye renderers, timers for eyes, growls and the open mouth, and
        /// any voice filters added.
        /// </summary>
        private sealed class Dressing
        {
            internal Character Who;
            internal Renderer[] Skins;
            internal Color[] Was;
            internal Renderer[] Eyes;
            /// <summary>
            /// Game times of the next eye refresh and the next idle growl.
            /// </summary>
            internal float EyesAt;
            internal float GruntAt;
            internal AnimatedMouth Mouth;
            internal float MouthUntil;          // open while this time stands
            // THE GURGLE - a zombie's voice run through a chorus and a distortion of our own;
            // Down() removes them.
            internal AudioChorusFilter Chorus;
            internal AudioDistortionFilter Grit;
        }

        private const float GrayFade = 1f;             // from 0% to 100% gray, over a full second
        private const float CureVolume = 0.35f;        // the curing puff: a quieter sound

        /// <summary>
        /// Returns the cached mushroom zombie template. While it is missing, the lookup is retried
        /// at most every ten unscaled seconds, so every caller must cope with null.
        /// </summary>
        private static MushroomZombie Template()
        {
            if (_template == null && Time.unscaledTime >= _templateRetry)
            {
                _templateRetry = Time.unscaledTime + 10f;
                _template = FinalAscentSporeCloud.Template();
            }
            return _template;
        }

        /// <summary>
        /// Every body currently dressed as a zombie on this client. Dress checks Find before
        /// adding, so each body has one entry.
        /// </summary>
        private static readonly List<Dressing> Dressed = new List<Dressing>();
        /// <summary>
        /// Tint written into the skin color of every dressed body's skin and eye materials.
        /// </summary>
        private static readonly Color ZombieSkin = new Color(0.55f, 0.62f, 0.47f, 1f);

        /// <summary>
        /// Start color given to the blast puff's particles.
        /// </summary>
        private static readonly Color BlastTint = new Color(0.95f, 0.32f, 0.36f, 1f);
        private static readonly Color CureTint = new Color(0.78f, 0.82f, 0.72f, 0.85f); // a curing zombie: grey-green, washed out
        /// <summary>
        /// Shader property ids looked up once: the eye texture, the skin color a material must have
        /// to be tinted, and the mouth's talk-sprite switch and sprite.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
        private static readonly int UseTalk = Shader.PropertyToID("_UseTalkSprites");
        private static readonly int TalkSprite = Shader.PropertyToID("_TalkSprite");

        /// <summary>
        /// _eyesOf reads the customization's current eye texture through reflection. _eyesTried
        /// makes that lookup happen only once, even when it fails.
        /// </summary>
        private static AccessTools.FieldRef<CharacterCustomization, Texture> _eyesOf;
        private static bool _eyesTried;

        // Only the master client writes the room state.
        private static bool Writer =>
            PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient;

        /// <summary>
        /// The stamina bar's alpha before Bar hid it, put back when the local scout stops being a
        /// zombie.
        /// </summary>
        private static float _barWas = 1f;

        // THE BAR - a local zombie's stamina bar is hidden (alpha 0) while it is one.
        private static CanvasGroup _barGroup;
        /// <summary>
        /// True while Bar has saved the alpha and is forcing it to zero.
        /// </summary>
        private static bool _barHidden;

        // THE GRAY CAMERA - a local zombie's vision is gray: a ColorAdjustments volume on our own
        // profile. Saturation all the way down, contrast a little more.
        private static Volume _gray;
        /// <summary>
        /// Unscaled time before which Gray does not look for the post handler again.
        /// </summary>
        private static float _grayRetry;

        // THE LUNGE PROMPT - "[RMB] bite" at the bottom centre while the own zombie may lunge.
        private static GameObject _hint;

        /// <summary>
        /// Creates the persistent component once and registers Ear for Photon events; later calls
        /// do nothing.
        /// </summary>
        internal static void Install()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("FA_SporeBloom");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentSporeBloom>();
            PhotonNetwork.AddCallbackTarget(new Ear());
        }

        private void Update()
        {
            // The host-side Decide runs at most four times a second. Everything after it runs
            // every frame on every client.
            _decideClock += Time.unscaledDeltaTime;
            if (_decideClock >= DecideEvery) { _decideClock = 0f; Decide(); }

            // Current and Mirror must come before the steps below, because IsZombie and the zombie
            // set they read are set here.
            State now = Current();
            Mirror(now);
            Character me = Character.localCharacter;
            Blast(now, me);
            Own(now, me);
            Ask(me);
            Lunge(me);
            Dress();
            Gray();
            Bar();
            Prompt(me);
            FinalAscentPoisonSprouts.SporeTick();
        }

        /// <summary>
        /// True when the room holds a bloom and this client is in a run. Most per-client steps do
        /// nothing while it is false.
        /// </summary>
        private static bool _live;

        private static void Mirror(State s)
        {
            // Copies a state into _live, _liveStamp and Zombies. With no bloom or outside a run,
            // Zombies stays empty even if the state lists actors.
            _live = s.Any && FinalAscentPlace.InRun();
            _liveStamp = s.Stamp;
            Zombies.Clear();
            if (_live && s.Actors != null)
                for (int i = 0; i < s.Actors.Length; i++) Zombies.Add(s.Actors[i]);
        }

        private static int MyActor => PhotonNetwork.LocalPlayer == null ? -1 : PhotonNetwork.LocalPlayer.ActorNumber;

        /// <summary>
        /// At least two players in an online room. Without it the host picks no zombie player, and
        /// nobody asks to turn or is turned.
        /// </summary>
        private static bool Crowd =>
            PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && PhotonNetwork.CurrentRoom != null
            && PhotonNetwork.CurrentRoom.PlayerCount >= 2;

        /// <summary>
        /// Number of mushroom zombies raised at the start, picked by difficulty from 0 to 3 and
        /// rounded to a whole number.
        /// </summary>
        private static int ExtraZombies => Mathf.RoundToInt(FinalAscentFierce.Pick(Key, 0f, 1f, 2f, 3f));

        // The blast's spores: a whole number of steps between the difficulty's low and high mark.
        private static float BlastRoll()
        {
            // The percent marks are divided by 2.5 to count steps. For example, marks 10 and 20
            // give 4 and 8 steps, so the roll is 4 to 8 steps, which is 0.10 to 0.20 spores.
            int low = Mathf.RoundToInt(FinalAscentFierce.Pick(Key, 10f, 15f, 20f, 25f) / 2.5f);
            int high = Mathf.RoundToInt(FinalAscentFierce.Pick(Key, 20f, 30f, 35f, 40f) / 2.5f);
            // Integer Random.Range excludes its upper bound, so high + 1 lets the high mark itself
            // be rolled.
            return UnityEngine.Random.Range(low, high + 1) * Step;
        }

        // The room state, or what this host just wrote while the room has not echoed it yet.
        private static State Current()
        {
            // During the echo wait the room may still show the old value, so the host's own
            // written state is returned instead.
            if (_pendingUntil > Time.unscaledTime) return _mine;
            ExitGames.Client.Photon.Hashtable props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            string raw = props != null && props.TryGetValue(RoomKey, out object value) ? value as string : null;
            // Parsing happens only when the raw string changed. A missing property reads as null,
            // which parses to no bloom.
            if (raw == _rawSeen) return _roomSeen;
            _rawSeen = raw;
            _roomSeen = Parse(raw);
            return _roomSeen;
        }

        // "stamp|actor,actor|raised"
        private static State Parse(string raw)
        {
            // An empty string, a missing first bar or an unparsable stamp gives the default state,
            // meaning no bloom. For example, "12.5|3,7|2" gives stamp 12.5, actors 3 and 7, and
            // raised 2.
            State s = default(State);
            if (string.IsNullOrEmpty(raw)) return s;
            int bar = raw.IndexOf('|');
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (bar <= 0 || !double.TryParse(raw.Substring(0, bar), NumberStyles.Float, inv, out s.Stamp)) return default(State);
            string rest = raw.Substring(bar + 1);
            int tail = rest.IndexOf('|');
            if (tail >= 0)
            {
                // The raised part is optional; when it is missing or unparsable, Raised stays
                // zero.
                int.TryParse(rest.Substring(tail + 1), NumberStyles.Integer, inv, out s.Raised);
                rest = rest.Substring(0, tail);
            }
            // Parts that fail to parse are skipped, so an empty actor part such as "12.5||0" gives
            // an empty list that still counts as a live bloom.
            List<int> actors = new List<int>();
            foreach (string part in rest.Split(','))
                if (int.TryParse(part, NumberStyles.Integer, inv, out int actor)) actors.Add(actor);
            s.Actors = actors.ToArray();
            s.Any = true;
            return s;
        }

        /// <summary>
        /// Stores the state as the host's own, starts the echo wait, and sets the room property to
        /// its string, or to null for no bloom. The caller must be in a room, since CurrentRoom is
        /// used without a null check.
        /// </summary>
        private static void Write(State s)
        {
            _mine = s;
            _pendingUntil = Time.unscaledTime + EchoWait;
            string raw = null;
            if (s.Any)
            {
                // The stamp is written in round-trip format so readers parse back the exact double
                // that Blast compares for equality.
                StringBuilder sb = new StringBuilder(s.Stamp.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                for (int i = 0; s.Actors != null && i < s.Actors.Length; i++)
                    sb.Append(i > 0 ? "," : "").Append(s.Actors[i].ToString(CultureInfo.InvariantCulture));
                sb.Append('|').Append(s.Raised.ToString(CultureInfo.InvariantCulture));
                raw = sb.ToString();
            }
            Room room = PhotonNetwork.CurrentRoom;
            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
            props.Add(RoomKey, raw);
            room.SetCustomProperties(props, null, null);
        }

        /// <summary>
        /// The host loop. A client that is not host resets its host bookkeeping, releases mushroom
        /// zombies it still owns once the room has no bloom, and sweeps orphans. The host starts,
        /// ends or maintains the bloom so that it matches the weather.
        /// </summary>
        private static void Decide()
        {
            if (!Writer)
            {
                _pendingUntil = -1f;
                _wasWriter = false;
                _adoptAt = -1f;
                // A former host that still owns mushroom zombies releases them only after the new
                // host has cleared the property.
                if (FinalAscentSporeCloud.OwnsBloom && !Current().Any)
                {
                    int gone = FinalAscentSporeCloud.ReleaseBloom();
                    Plugin.Log.LogInfo($"{Tag} Spore Bloom ended by the new host: {gone} own mushroom zombies to bones.");
                }
                FinalAscentSporeCloud.SweepOrphans();
                return;
            }

            State s = Current();
            // Becoming host while a bloom already exists schedules the takeover check AdoptWait
            // seconds later.
            if (!_wasWriter && s.Any) _adoptAt = Time.unscaledTime + AdoptWait;
            _wasWriter = true;
            // A showing encore counts as off, so it ends a running bloom and stops a new one from
            // starting.
            bool on = Blooming && FinalAscentPlace.InRun() && !FinalAscentWeatherEncore.Showing;
            if (on && !s.Any) { Begin(); return; }
            if (!on && s.Any) { End(); return; }
            if (on) Keep(s);
        }

        // A taken-over bloom raises again what the old host planned and is no longer alive;
        // the raised count in the room follows the living mushroom zombies.
        private static void Keep(State s)
        {
            // After a takeover, the planned count minus the ones still alive is raised again; for
            // example, 3 planned and 1 alive asks for 2.
            if (_adoptAt > 0f)
            {
                if (Time.unscaledTime < _adoptAt) return;
                _adoptAt = -1f;
                int alive = FinalAscentSporeCloud.CountBloom();
                int rose = FinalAscentSporeCloud.ReraiseBloom(s.Raised - alive);
                Plugin.Log.LogInfo($"{Tag} Spore Bloom taken over: {s.Raised} planned, {alive} still alive, {rose} rose again.");
            }
            // The raised count is rewritten only when it differs from the live count, so a steady
            // bloom causes no writes.
            int count = FinalAscentSporeCloud.CountBloom();
            if (count != s.Raised)
                Write(new State { Any = true, Stamp = s.Stamp, Actors = s.Actors, Raised = count });
        }

        private static void Begin()
        {
            // Only players with a living body and a photon view can be picked as the first zombie.
            List<int> living = new List<int>();
            foreach (Character c in PlayerHandler.GetAllPlayerCharacters())
                if (c != null && c.data != null && !c.data.dead && c.photonView != null)
                    living.Add(c.photonView.OwnerActorNr);

            // A random living player is chosen only in a crowd; otherwise the bloom starts with an
            // empty zombie list.
            int first = living.Count > 0 && Crowd ? living[UnityEngine.Random.Range(0, living.Count)] : -1;
            State s = new State { Any = true, Stamp = FinalAscentWeatherCycle.Now(), Actors = first >= 0 ? new[] { first } : new int[0] };
            // Mirrored before RaiseBloom runs, so the local live flag and zombie set are already
            // set while the mushroom zombies rise.
            Mirror(s);
            int raised = FinalAscentSporeCloud.RaiseBloom(ExtraZombies);
            s.Raised = raised;
            Write(s);
            string who = first >= 0 ? $"actor {first} of {living.Count} turns" : Crowd ? "no living scout to turn" : "alone, no zombie player";
            Plugin.Log.LogInfo($"{Tag} Spore Bloom begins: {who}, {raised} mushroom zombies rose.");
        }

        private static void End()
        {
            // Clearing the property makes every client read no bloom, and zombies that are still
            // alive and in a run are billed as they turn back; the mushroom zombies are released
            // afterwards.
            _adoptAt = -1f;
            Write(default(State));
            int gone = FinalAscentSporeCloud.ReleaseBloom();
            Plugin.Log.LogInfo($"{Tag} Spore Bloom ends: zombie players turn back, {gone} mushroom zombies to bones.");
        }

        /// <summary>
        /// Host only. The actor is appended unless it is already listed, there is no bloom, the
        /// weather stopped or the room is too small, so repeated requests from the same actor
        /// change nothing.
        /// </summary>
        private static void HostTurn(int actor, int why)
        {
            State s = Current();
            if (!Writer || !s.Any || s.Has(actor) || !Blooming || !Crowd) return;
            int[] actors = new int[s.Actors.Length + 1];
            s.Actors.CopyTo(actors, 0);
            actors[actors.Length - 1] = actor;
            State next = new State { Any = true, Stamp = s.Stamp, Actors = actors, Raised = s.Raised };
            Write(next);
            // Mirrored at once so IsZombie sees the new zombie in this frame, before the echo
            // comes back.
            Mirror(next);
            string reason = why == TurnDied ? "died from spores" : why == TurnBitten ? "bitten" : "passed out from spores";
            Plugin.Log.LogInfo($"{Tag} Spore Bloom: actor {actor} turns ({reason}), " + $"{actors.Length} zombie players.");
        }

        /// <summary>
        /// Host only. Removes the actor from the list and keeps the stamp and raised count; an
        /// actor who is not listed is ignored.
        /// </summary>
        private static void HostCure(int actor)
        {
            State s = Current();
            if (!Writer || !s.Any || !s.Has(actor)) return;
            List<int> actors = new List<int>(s.Actors);
            actors.Remove(actor);
            State next = new State { Any = true, Stamp = s.Stamp, Actors = actors.ToArray(), Raised = s.Raised };
            Write(next);
            Mirror(next);
            Plugin.Log.LogInfo($"{Tag} Spore Bloom: actor {actor} was rescued - off the list, {actors.Count} zombie players.");
        }

        // all: every client hears it (this one at once); otherwise only the host does.
        private static void Send(int kind, int arg, bool all)
        {
            // The local copy goes straight to Heard when everyone must hear it, when this client
            // is host, or offline. The event then goes to the others or to the host; offline, or
            // for a message only the host needs while being host, nothing is sent.
            bool online = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
            // Heard gets this client's own actor number as the sender, the same value the event
            // would carry.
            if (all || PhotonNetwork.IsMasterClient || !online) Heard(kind, arg, MyActor);
            if (!online || (!all && PhotonNetwork.IsMasterClient)) return;
            // The payload is Magic, kind and argument, sent reliably so a request is not dropped.
            PhotonNetwork.RaiseEvent(EventCode, new int[] { Magic, kind, arg },
                new RaiseEventOptions { Receivers = all ? ReceiverGroup.Others : ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        private static void Heard(int kind, int arg, int sender)
        {
            // Turn and cure requests act only on the host and use the sender as the actor. Bite
            // and lunge news act on every client, with the sender as the biter or lunger.
            if (kind == AskTurn)
            {
                if (PhotonNetwork.IsMasterClient) HostTurn(sender, arg);
            }
            else if (kind == AskBite) Bitten(sender, arg);
            else if (kind == AskLunge) Lunged(sender);
            else if (kind == AskCure && PhotonNetwork.IsMasterClient) HostCure(sender);
        }

        // Whether this actor's body is a zombie right now - the host's verdict in the room.
        internal static bool IsZombie(Character who)
        {
            // The body must belong to a player, and its owner's actor must be in the mirrored set;
            // mushroom zombies and other characters never count.
            return _live && who != null && who.IsPlayerControlled && who.photonView != null
                && Zombies.Contains(who.photonView.OwnerActorNr);
        }

        /// <summary>
        /// Game time is used here, the same clock as Steer, Lunge and CanLunge.
        /// </summary>
        internal static bool Lunging => SelfZombie && _lungeUntil > 0f && Time.time < _lungeUntil;

        private static void Blast(State s, Character me)
        {
            // _blasted is set before the timing check, so a stamp that arrives too late, too early
            // or during an encore is skipped for good rather than retried.
            if (!_live || s.Stamp.Equals(_blasted)) return;
            _blasted = s.Stamp;                          // once per announcement

            double e = FinalAscentWeatherCycle.Elapsed(s.Stamp);
            // Only within BlastLate seconds either side of the stamp on the weather clock, so a
            // client that joins long after the start gets no blast.
            if (e > BlastLate || e < -BlastLate || FinalAscentWeatherEncore.Showing) return;

            // Each client spawns puffs for all living scouts so it sees every one; only the spores
            // below are applied per client.
            Puffs(me);   // a puff on every living scout, where each stands

            // Spores go only to the local living scout who is not already a zombie; every client
            // adds them to its own body.
            if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.afflictions == null
                || IsZombie(me)) return;
            float roll = BlastRoll();
            if (FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Spores, roll))
                Plugin.Log.LogInfo($"[FinalAscent] Spore Bloom: the blast adds {roll * 100f:0} spores.");
        }

        // Turn the own body into a zombie when the room says so; hold it while it is one;
        // turn it back when it stops being one.
        private static void Own(State s, Character me)
        {
            // The local body becomes a zombie when a bloom is live and the body is alive and on
            // the list.
            bool want = _live && me != null && me.data != null && me.refs != null
                && !me.data.dead && IsZombie(me);
            // The spore-death mark is dropped once the body is no longer fully passed out.
            if (_diedOfSpores && me != null && me.data != null && !me.data.fullyPassedOut) _diedOfSpores = false;
            if (!_live || me == null || me.data == null || me.data.dead) _askedDeath = false;
            // While a rescue window is open, the body stays human even though the list may still
            // name it.
            if (!SelfZombie && Refuse(want, me)) want = false;   // THE RESCUE - asks to stay human, briefly
            if (SelfZombie) Landed();
            // Leaves when the list drops the body or the local body changed. The bill applies only
            // when the room has no bloom any more and the same body is still alive and in a run.
            if (SelfZombie && (!want || _self != me))
                Leave(!s.Any && me != null && me == _self && me.data != null && me.refs != null
                    && !me.data.dead && FinalAscentPlace.InRun());   // the bloom ended while I stayed a zombie: billed
            // Enter runs only on the change to zombie; Hold runs every frame while SelfZombie is
            // true.
            if (want && !SelfZombie) Enter(me);
            if (SelfZombie) Hold(me);
        }

        // A body that asked to turn after dying of spores but got up again before the answer asks
        // the host to take it off the list, for a few seconds.
        private static bool Refuse(bool want, Character me)
        {
            // Returns true while the body should stay human. When the body is not wanted as a
            // zombie, the window closes.
            if (!want)
            {
                _refuseSince = -1f;
                return false;
            }
            float now = Time.unscaledTime;
            if (_refuseSince < 0f)
            {
                // The window opens only after a spore-death request, and only once the body is up
                // again. Opening it resets _askedAt so the cure request goes out at once.
                if (!_askedDeath || me.data.passedOut || me.data.fullyPassedOut) return false;
                _askedDeath = false;
                _refuseSince = now;
                _askedAt = -100f;
                Plugin.Log.LogInfo("[FinalAscent] Spore Bloom: rescued before the host's answer - asking to stay human.");
            }
            // The window lasts at most eight seconds and closes if the body passes out again;
            // after that, the turn goes ahead if the list still names it.
            if (now - _refuseSince > 8f || me.data.passedOut || me.data.fullyPassedOut)
            {
                _refuseSince = -1f;
                return false;
            }
            // Cure requests repeat every two seconds while the window stays open.
            if (now >= _askedAt + 2f)
            {
                _askedAt = now;
                Send(AskCure, 0, false);
            }
            return true;
        }

        // A passed-out body with spores in it asks the host to turn, every couple of seconds.
        private static void Ask(Character me)
        {
            // Only a living, passed-out scout who is not a zombie asks, in a crowd during a live
            // bloom, and not while DeathTick is holding a spore death.
            if (!_live || !Blooming || SelfZombie || !Crowd || me == null || me.data == null
                || me.refs == null || me.data.dead || !(me.data.passedOut || me.data.fullyPassedOut)
                || me.refs.afflictions == null || _diedOfSpores) return;

            CharacterAfflictions mine = me.refs.afflictions;
            float spores = mine.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores);
            // Asks only when spores are present and the other statuses alone sum below DeathHeld.
            // For example, a sum of 1.05 with 0.20 spores leaves 0.85 without them, so it asks.
            if (spores <= 0f || mine.statusSum - spores >= DeathHeld || Time.unscaledTime < _askedAt + AskEvery) return;

            // A passed-out request is not a death request, so Refuse will not open a window
            // because of it.
            _askedDeath = false;
            _askedAt = Time.unscaledTime;
            Send(AskTurn, TurnPassedOut, false);   // the host decides
            Plugin.Log.LogInfo("[FinalAscent] Spore Bloom: passed out from spores - asking to rise as a zombie.");
        }

        // The actors my bite hit count as victims once the room lists them as zombies.
        private static void Landed()
        {
            // A pending bite becomes a victim once its actor is listed; listed, or older than
            // BiteLands, it leaves Pending. Removal waits until after the loop because a
            // dictionary cannot change while it is enumerated.
            if (Pending.Count == 0) return;
            float e = Time.unscaledTime;
            List<int> done = null;
            foreach (KeyValuePair<int, float> p in Pending)
            {
                bool zombie = Zombies.Contains(p.Key);
                if (zombie) Victims.Add(p.Key);
                if (zombie || e - p.Value > BiteLands) (done ??= new List<int>()).Add(p.Key);
            }
            if (done != null) foreach (int k in done) Pending.Remove(k);
        }

        // A body about to die of spores is held at the edge while it asks the host to turn,
        // for at most DeathHold seconds.
        internal static void DeathTick(Character me)
        {
            // Called with the local body. A timer below DeathHeld, a dead body or missing data
            // resets the hold and the spore-death mark.
            if (me.data == null || me.data.dead || me.data.deathTimer < DeathHeld)
            {
                _dyingSince = -1f;
                _diedOfSpores = false;
                return;
            }
            // A local zombie is kept from dying, by pinning its timer, as long as its statuses sum
            // below 1.
            if (SelfZombie && me == _self)
            {
                if (me.refs != null && me.refs.afflictions != null && me.refs.afflictions.statusSum < 1f)
                    me.data.deathTimer = DeathHeld;
                return;
            }
            if (!SporeDeath(me))
            {
                _dyingSince = -1f;
                _diedOfSpores = false;
                return;
            }
            float now = Time.unscaledTime;
            // The first held frame starts the clock and resets _askedAt so the request goes out at
            // once. After DeathHold seconds the timer is no longer pinned and the death goes on.
            if (_dyingSince < 0f)
            {
                _dyingSince = now;
                _askedAt = -100f;
            }
            else if (now - _dyingSince > DeathHold) return;       // the host did not answer - the death goes on
            me.data.deathTimer = DeathHeld;                              // held at the edge while the host decides
            _diedOfSpores = true;
            // Requests repeat every two seconds. _askedDeath marks them so Refuse can react if the
            // body recovers before the answer.
            if (now >= _askedAt + 2f)
            {
                _askedAt = now;
                _askedDeath = true;
                Send(AskTurn, TurnDied, false);
                Plugin.Log.LogInfo("[FinalAscent] Spore Bloom: died from spores - asking to rise as a zombie.");
            }
        }

        // A death counts as by the spores when the body is fully passed out, not at a checkpoint,
        // and would not be at the edge without its spores.
        private static bool SporeDeath(Character me)
        {
            // Excludes bodies that will petrify or use a checkpoint. The spores test is the same
            // as in Ask: spores present, and the other statuses below DeathHeld.
            if (!_live || !Blooming || !Crowd || FinalAscentWeatherEncore.Showing
                || me.refs == null || me.refs.afflictions == null || !me.data.fullyPassedOut
                || me.data.shouldPetrify) return false;
            CheckpointFlag died2;
            if (me.WillDoCheckpoint(out died2)) return false;
            CharacterAfflictions a = me.refs.afflictions;
            float spores = a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores);
            return spores > 0f && a.statusSum - spores < DeathHeld;
        }

        // Read in CharacterInput: while lunging, run forward sprinting, with a jump on the first frame.
        internal static void Steer(CharacterInput input, bool reach)
        {
            // reach is the caller's lunge press. A lunge starts only when CanLunge allows it;
            // starting one opens the window and clears the stage flags.
            float now = Time.time;
            if (reach && CanLunge(Character.localCharacter, now))
            {
                _lungeUntil = now + LungeTime;
                _jumpNow = true;
                _pushed = false;
                _fell = false;
                _bit = false;
            }
            if (!Lunging) return;
            // While lunging, every input read is overridden to full forward while sprinting; the
            // jump is pressed only on the first read.
            input.movementInput = new Vector2(0f, 1f);
            input.sprintIsPressed = true;
            if (_jumpNow)
            {
                _jumpNow = false;
                input.jumpWasPressed = true;
                input.jumpIsPressed = true;
            }
        }

        private static bool CanLunge(Character me, float now)
        {
            // Only the local zombie may lunge: past its cooldown, awake, not falling, not climbing
            // by any means, and grounded or off the ground for under 0.3 seconds.
            return SelfZombie && me != null && me == _self && !Lunging && now >= _readyAt
                && !me.data.passedOut && !me.data.fullyPassedOut && me.data.fallSeconds <= 0f
                && !me.data.isClimbing && !me.data.isRopeClimbing && !me.data.isVineClimbing
                && (me.data.isGrounded || me.data.sinceGrounded < 0.3f);
        }

        // The lunge: one push along the look, a bite on the first living player in reach, and a
        // fall when the lunge window runs out.
        private void Lunge(Character me)
        {
            // Runs every frame from a lunge's start until its fall is sent; _fell then stops it
            // until Steer starts the next lunge.
            if (!SelfZombie || me == null || _lungeUntil <= 0f || _fell) return;
            if (!_pushed)
            {
                _pushed = true;
                StartCoroutine(Push(me));
                // Sent to all, and this client handles it at once, so every client runs Lunged for
                // this zombie.
                Send(AskLunge, 0, true);   // every client opens the mouth and plays the attack sound
            }
            // Until the window closes, each frame looks for a bite. A bite closes the window
            // early, which sends the fall on the next frame.
            if (Time.time < _lungeUntil)
            {
                if (!_bit) Bite(me);
                return;
            }
            _fell = true;
            // The fall of LungeRest seconds plays on all clients, and the next lunge waits
            // LungeRest plus LungeGap: 2.5 + 1 = 3.5 seconds after the window ends.
            me.refs.view.RPC("RPCA_Fall", RpcTarget.All, LungeRest, 0f);
            _readyAt = Time.time + LungeRest + LungeGap;
        }

        private static IEnumerator Push(Character me)
        {
            // The direction is taken once at launch from the flat look. A look with almost no
            // length gives a zero direction, and then no push at all.
            Vector3 dir = me.data.lookDirection_Flat.sqrMagnitude > 0.01f ? me.data.lookDirection_Flat.normalized : Vector3.zero;
            WaitForFixedUpdate step = new WaitForFixedUpdate();
            float until = Time.time + PushTime;
            while (dir != Vector3.zero && me != null && me.refs != null && me.refs.ragdoll != null && Time.time < until)
            {
                // On each fixed step within PushTime, every ragdoll part gets a velocity change of
                // LungePush along that direction.
                foreach (Bodypart part in me.refs.ragdoll.partList)
                    part.AddForce(dir * LungePush, ForceMode.VelocityChange);
                yield return step;
            }
        }

        // The first living player within reach of the zombie's head or body.
        private static void Bite(Character me)
        {
            foreach (Character c in Character.AllCharacters)
            {
                // The first match wins. It skips the zombie itself, characters that are not
                // players, the dead and other zombies.
                if (c == null || c == me || !c.IsPlayerControlled || c.data == null || c.data.dead
                    || c.photonView == null || IsZombie(c)) continue;
                // Reach is measured from either the zombie's head or its body to the target's
                // centre, whichever is closer.
                if (Mathf.Min(Vector3.Distance(me.Head, c.Center), Vector3.Distance(me.Center, c.Center)) > BiteReach) continue;
                _bit = true;                                 // one bite per lunge
                _lungeUntil = Time.time;                     // one biting hit, and the lunge ends

                // Recorded as pending so Landed can count the actor as a victim once the host
                // lists it.
                Pending[c.photonView.OwnerActorNr] = Time.unscaledTime;
                Send(AskBite, c.photonView.OwnerActorNr, true);
                Plugin.Log.LogInfo($"{Tag} Spore Bloom: the own zombie bites actor {c.photonView.OwnerActorNr}.");
                return;
            }
        }

        // Every client plays the chomp; the bitten client takes the injury and the fall, and asks to turn.
        private static void Bitten(int biter, int victim)
        {
            // Every client plays the bite sound on the victim's body. The rest runs only on the
            // victim's own client, and only when the biter is a listed zombie.
            if (PlayerHandler.TryGetCharacter(victim, out Character body) && body != null) Chomp(body);
            if (victim != MyActor || !_live || !Zombies.Contains(biter)) return;

            Character me = Character.localCharacter;
            // A scout who is already a zombie, or whom the weather spares, takes nothing.
            if (me == null || me.data == null || me.refs == null || me.data.dead || IsZombie(me)
                || FinalAscentWeatherApi.Spares(me, Key)) return;

            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, BiteInjury);
            me.refs.view.RPC("RPCA_Fall", RpcTarget.All, BiteStun, 0f);
            _askedDeath = false;
            // This is a bitten request, not a death request, so Refuse will not undo it.
            Send(AskTurn, TurnBitten, false);
            Plugin.Log.LogInfo($"{Tag} Spore Bloom: bitten by actor {biter} - turning.");
        }

        /// <summary>
        /// Statuses Rise lowers, in this order, until the sum is down to 0.9. Spores are cleared
        /// before this, and Rise never lowers curse.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] Shed =
        {
            CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Hunger,
        };

        private static void Enter(Character me)
        {
            // A body that died of spores and still lies fully passed out is cleared entirely; any
            // other body only has some statuses lifted.
            bool floor = _diedOfSpores && me.data.fullyPassedOut;
            _diedOfSpores = false;
            _askedDeath = false;
            _refuseSince = -1f;
            _dyingSince = -1f;
            // All death, rescue and bite bookkeeping starts fresh for this zombie stint.
            Victims.Clear();
            Pending.Clear();
            SelfZombie = true;
            _self = me;
            _stamSet = true;
            // Stamina stays infinite while a zombie. Hold sets it again every frame, and Leave
            // restores it.
            me.infiniteStam = true;
            _lungeUntil = -1f;
            _readyAt = 0f;
            Unequip(me);         // a zombie carries nothing
            if (floor) Clean(me);
            else Rise(me);
            me.AddStamina(1f);
            FinalAscentWeatherApi.Deed(XKey, 263, 1f);
            Plugin.Log.LogInfo($"[FinalAscent] Spore Bloom: the own scout is a zombie now{(floor ? " (died from spores, statuses cleared)" : "")}.");
        }

        /// <summary>
        /// Ends the local zombie. Stamina stays infinite only if an InfiniteStamina affliction is
        /// active, and the death timer is reset so a timer pinned at DeathHeld does not carry over
        /// into the human body.
        /// </summary>
        private static void Leave(bool billed)
        {
            SelfZombie = false;
            Character me = _self;
            _self = null;
            _lungeUntil = -1f;
            if (me != null && _stamSet) me.infiniteStam = me.refs != null && me.refs.afflictions != null
                && me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _);
            _stamSet = false;
            if (me != null && me.data != null) me.data.deathTimer = 0f;
            Plugin.Log.LogInfo("[FinalAscent] Spore Bloom: the own scout is human again.");
            if (billed && me != null) Bill(me);
            Victims.Clear();
            Pending.Clear();
        }

        // Turning back costs curse and hunger; the hunger is less for each player the zombie's
        // bites turned, and only up to the hunger cap.
        private static void Bill(Character me)
        {
            CharacterAfflictions afflictions = me.refs.afflictions;
            if (afflictions == null) return;

            // Bites reduce the bill: 0.30 minus 0.10 per victim, never below zero, so three or
            // more victims owe no hunger.
            float hungerOff = Mathf.Max(0f, 0.30f - HungerPerBite * Victims.Count);
            // Hunger is added only up to the cap; a scout already at 0.40 hunger takes at most
            // 0.10.
            float hunger = Mathf.Max(0f, HungerCap - afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));
            // Floored to whole steps; the 0.001 keeps a value just under a full step from losing
            // that step. For example, one victim gives min(0.20, headroom); with 0.50 of headroom
            // that is 0.20 / 0.025 = 8 steps, so 0.20 hunger.
            float amount = Mathf.Floor(Mathf.Min(hungerOff, hunger) / Step + 0.001f) * Step;
            // Both additions run inside the weather API's From scope for XKey, which is disposed
            // when the block ends.
            using (FinalAscentWeatherApi.From(XKey))
            {
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.05f);
                if (amount > 0f) afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, amount);
            }
            Plugin.Log.LogInfo($"{Tag} Spore Bloom: turning back costs {0.05f * 100f:0} curse and {amount * 100f:0.#} hunger "
                + $"({Victims.Count} bitten).");
        }

        /// <summary>
        /// Runs every frame while a zombie. It keeps stamina infinite, drops any held or selected
        /// item at most twice a second, and lifts statuses once a second while passed out.
        /// </summary>
        private static void Hold(Character me)
        {
            me.infiniteStam = true;
            if (me.data.currentItem != null || me.refs.items.currentSelectedSlot.IsSome)
            {
                if (Time.unscaledTime >= _unequipAt) Unequip(me);
            }
            if (me.data.passedOut || me.data.fullyPassedOut)
            {
                if (Time.unscaledTime >= _riseAt)
                {
                    _riseAt = Time.unscaledTime + 1f;
                    Rise(me);
                }
            }
        }

        private static void Unequip(Character me)
        {
            // The throttle is set before the slot is cleared, so Hold retries no faster than twice
            // a second.
            _unequipAt = Time.unscaledTime + 0.5f;
            if (me.refs.items != null) me.refs.items.EquipSlot(Optionable<byte>.None);
        }

        // Clears the spores and sheds the other statuses in order until the sum is down to 90%.
        private static void Rise(Character me)
        {
            // The spores are cleared first. Each shed status then drops by the excess over 0.9,
            // but not below zero. For example, with sum 1.2, injury 0.1 and poison 0.4, injury
            // goes to 0 (sum 1.1) and poison drops by 0.2 to 0.2 (sum 0.9).
            CharacterAfflictions afflictions = me.refs.afflictions;
            if (afflictions == null) return;
            if (afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores) > 0f)
                afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Spores, 0f, true);
            for (int i = 0; i < Shed.Length && afflictions.statusSum > 0.9f; i++)
            {
                float have = afflictions.GetCurrentStatus(Shed[i]);
                if (have > 0f) afflictions.SetStatus(Shed[i], Mathf.Max(0f, have - (afflictions.statusSum - 0.9f)), true);
            }
        }

        // Clears every status and affliction of a body that died of spores.
        private static void Clean(Character me)
        {
            CharacterAfflictions afflictions = me.refs.afflictions;
            // The death timer is reset before the affliction check, so it is cleared even when the
            // body has no afflictions component.
            me.data.deathTimer = 0f;
            if (afflictions == null) return;
            afflictions.ClearAllStatus(true, true);
            afflictions.ClearAllAfflictions();
            afflictions.RemoveAllThorns();
        }

        // DRESS / UNDRESS: zombie skin, eyes and voice on every zombie body, restored when it stops
        // being one.
        private static void Dress()
        {
            // Adds a record for each living listed body that is not yet dressed. Nothing is added
            // while no bloom is live, but the existing records are still checked below.
            if (_live)
                foreach (Character who in Character.AllCharacters)
                {
                    if (!IsZombie(who) || who.data == null || who.data.dead || Find(who) != null) continue;
                    Dressing add = Up(who);
                    if (add != null) Dressed.Add(add);
                }

            float now = Time.time;
            // Walks backwards so removing an entry does not skip the next one.
            for (int i = Dressed.Count - 1; i >= 0; i--)
            {
                Dressing d = Dressed[i];
                if (d.Who == null) { Dressed.RemoveAt(i); continue; }
                // A body that left the list or died is undressed; one that is still alive in a run
                // also gets the curing puff.
                if (!IsZombie(d.Who) || d.Who.data == null || d.Who.data.dead)
                {
                    Down(d);
                    Dressed.RemoveAt(i);
                    if (d.Who.data != null && !d.Who.data.dead && FinalAscentPlace.InRun()) Cure(d.Who);
                    continue;
                }
                if (now >= d.EyesAt)              // twice a second
                {
                    d.EyesAt = now + 0.5f;
                    // Zombie eyes are reapplied twice a second, but only while the body is awake.
                    bool awake = !d.Who.data.passedOut && !d.Who.data.fullyPassedOut;
                    if (awake) SetEyes(d, Template() != null ? Template().zombieEyeTexture : null);
                }
                if (now >= d.GruntAt)             // an idle growl, now and then
                {
                    d.GruntAt = now + UnityEngine.Random.Range(GruntLeast, GruntMost);
                    // The growl timer moves on even when the body is fully passed out, but no
                    // sound plays then.
                    if (!d.Who.data.fullyPassedOut) Grunt(d.Who);
                }
            }
        }

        private static Dressing Find(Character who)
        {
            for (int i = 0; i < Dressed.Count; i++)
                if (Dressed[i].Who == who) return Dressed[i];
            return null;
        }

        private static Dressing Up(Character who)
        {
            // A body without customization refs is not dressed; since Find keeps returning null
            // for it, Dress tries again next frame.
            CustomizationRefs refs = who.refs != null && who.refs.customization != null ? who.refs.customization.refs : null;
            if (refs == null) return null;

            List<Renderer> skins = new List<Renderer>();
            if (refs.PlayerRenderers != null) skins.AddRange(refs.PlayerRenderers);
            if (refs.EyeRenderers != null) skins.AddRange(refs.EyeRenderers);
            // Only renderers whose material has the skin color property are tinted. Reading
            // .material gives each renderer its own material instance.
            skins.RemoveAll(r => r == null || !r.material.HasProperty(SkinColor));

            Dressing d = new Dressing
            {
                Who = who,
                Skins = skins.ToArray(),
                Was = new Color[skins.Count],
                Eyes = refs.EyeRenderers ?? new Renderer[0],
                GruntAt = Time.time + UnityEngine.Random.Range(1f, 4f),
                Mouth = who.GetComponent<AnimatedMouth>()
            };
            // The original colors are saved index for index before the zombie tint is set, so Down
            // can restore each one.
            for (int i = 0; i < d.Skins.Length; i++)
            {
                d.Was[i] = d.Skins[i].material.GetColor(SkinColor);
                d.Skins[i].material.SetColor(SkinColor, ZombieSkin);
            }
            Gurgle(d);
            return d;
        }

        // The customization's own current eyes, restored when a body stops being a zombie.
        private static Texture OwnEyes(Character who)
        {
            // The field accessor is made once. If it fails, null is returned, and SetEyes then
            // leaves the zombie eyes in place.
            if (!_eyesTried)
            {
                _eyesTried = true;
                try { _eyesOf = AccessTools.FieldRefAccess<CharacterCustomization, Texture>("CurrentEyeTexture"); }
                catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Spore Bloom: own eyes not readable (" + e.GetType().Name + ") - zombie eyes stay."); }
            }
            CharacterCustomization c = who.refs != null ? who.refs.customization : null;
            return _eyesOf != null && c != null ? _eyesOf(c) : null;
        }

        // THE GURGLE - a chorus and a distortion on another player's voice source.
        private static void Gurgle(Dressing d)
        {
            // Only remote bodies whose voice has an audio source get filters. A filter already on
            // the voice object is not added again, so Ungurgle removes only what this record
            // added.
            CharacterVoiceHandler v = d.Who.refs != null ? d.Who.refs.voice : null;
            if (d.Who.IsLocal || v == null || v.GetComponent<AudioSource>() == null) return;   // your own voice stays yours
            GameObject go = v.gameObject;
            if (go.GetComponent<AudioChorusFilter>() == null)
            {
                d.Chorus = go.AddComponent<AudioChorusFilter>();
                d.Chorus.dryMix = 0.6f;
                d.Chorus.wetMix1 = 0.45f;
                d.Chorus.wetMix2 = 0.35f;
                d.Chorus.wetMix3 = 0f;
                d.Chorus.delay = 14f;
                d.Chorus.rate = 5.5f;
                d.Chorus.depth = 0.22f;
            }
            if (go.GetComponent<AudioDistortionFilter>() == null)
            {
                d.Grit = go.AddComponent<AudioDistortionFilter>();
                d.Grit.distortionLevel = 0.22f;
            }
        }

        private static void Ungurgle(Dressing d)
        {
            if (d.Chorus != null) UnityEngine.Object.Destroy(d.Chorus);
            if (d.Grit != null) UnityEngine.Object.Destroy(d.Grit);
            d.Chorus = null;
            d.Grit = null;
        }

        private static void Down(Dressing d)
        {
            // Voice filters and skin colors are always restored. Eyes are put back only on a
            // living, awake body, and only when the own eye texture can be read.
            Ungurgle(d);
            for (int i = 0; i < d.Skins.Length; i++)
                if (d.Skins[i] != null) d.Skins[i].material.SetColor(SkinColor, d.Was[i]);
            if (d.Who.data != null && !d.Who.data.dead && !d.Who.data.passedOut && !d.Who.data.fullyPassedOut)
                SetEyes(d, OwnEyes(d.Who));
        }

        private static void SetEyes(Dressing d, Texture eyes)
        {
            // A null texture changes nothing, so a missing template or an unreadable field leaves
            // the eyes as they are.
            if (eyes == null) return;
            for (int i = 0; i < d.Eyes.Length; i++)
                if (d.Eyes[i] != null) d.Eyes[i].material.SetTexture(MainTex, eyes);
        }

        // THE GRUNT - the template's own gruntSFX, played where the zombie body stands.
        private static void Grunt(Character who)
        {
            // Plays nothing without a template or its grunt sound, or while this weather's sounds
            // are muted.
            MushroomZombie template = Template();
            if (template != null && template.gruntSFX != null && who != null && !FinalAscentWeatherApi.Muted(Key))
                template.gruntSFX.Play(who.Center);
        }

        private static void Chomp(Character who)
        {
            MushroomZombie template = Template();
            // Every bite sound on the template plays at the bitten body's centre.
            if (template == null || template.biteSFX == null || FinalAscentWeatherApi.Muted(Key)) return;
            foreach (SFX_Instance s in template.biteSFX)
                if (s != null) s.Play(who.Center);
        }

        // A zombie lunges: its mouth opens and the template's attack sounds play at its head.
        private static void Lunged(int actor)
        {
            // Only for a listed zombie with a known body. The mouth opens even when there is no
            // template or the sound is muted.
            if (!_live || !Zombies.Contains(actor) || !PlayerHandler.TryGetCharacter(actor, out Character who) || who == null) return;
            Dressing d = Find(who);
            if (d != null) d.MouthUntil = Time.time + MouthOpen;
            MushroomZombie template = Template();
            if (template == null || FinalAscentWeatherApi.Muted(Key)) return;
            SFX_Instance[] attack = Attack(template);
            // Without any attack sounds, the lunge falls back to a grunt.
            if (attack.Length == 0)
            {
                Grunt(who);
                return;
            }
            Bodypart head = who.refs != null ? who.refs.head : null;
            foreach (SFX_Instance s in attack) s.Play(who.Head, head != null ? head.transform : null);
        }

        private static SFX_Instance[] Attack(MushroomZombie t)
        {
            // Cached per template. A different template rebuilds the list, and inactive children
            // are searched too.
            if (_attackOf == t && _attack != null) return _attack;
            _attackOf = t;
            List<SFX_Instance> found = new List<SFX_Instance>();
            foreach (SFX_PlayOneShot shot in t.GetComponentsInChildren<SFX_PlayOneShot>(true))
            {
                if (shot == null || shot.gameObject.name != AttackName) continue;
                if (shot.sfx != null) found.Add(shot.sfx);
                for (int i = 0; shot.sfxs != null && i < shot.sfxs.Length; i++)
                    if (shot.sfxs[i] != null) found.Add(shot.sfxs[i]);
            }
            _attack = found.ToArray();
            if (_attack.Length == 0)
                Plugin.Log.LogWarning("[FinalAscent] Spore Bloom: no 'SFX Zombie Attack' on the zombie template - lunges grunt instead.");
            return _attack;
        }

        private void LateUpdate()   // after the game's mouth animation has run this frame
        {
            float now = Time.time;
            for (int i = 0; i < Dressed.Count; i++)
            {
                Dressing d = Dressed[i];
                // Skipped once MouthUntil has passed, or when the mouth has no renderer or no
                // textures. Otherwise talk mode and the last talk texture are forced every frame
                // of the window.
                if (now >= d.MouthUntil || d.Mouth == null || d.Mouth.mouthRenderer == null || d.Mouth.mouthTextures == null || d.Mouth.mouthTextures.Length == 0) continue;
                Material m = d.Mouth.mouthRenderer.material;
                m.SetInt(UseTalk, 1);
                m.SetTexture(TalkSprite, d.Mouth.mouthTextures[d.Mouth.mouthTextures.Length - 1]);
            }
        }

        // The curing puff on a body that stopped being a zombie: tinted, without screen shake,
        // its sounds played quieter. Built under an inactive parent so nothing runs before it is stripped.
        private static void Cure(Character who)
        {
            // The prefab is loaded by name each time; without it, no puff appears.
            GameObject prefab = Resources.Load<GameObject>(PuffName);
            if (prefab == null) return;
            // The inactive parent keeps any component of the instance from running before its
            // sound and shake components are removed.
            GameObject cradle = new GameObject("FA_SporeBloomCureCradle");
            cradle.SetActive(false);
            try
            {
                GameObject puff = UnityEngine.Object.Instantiate(prefab, who.Center, Quaternion.identity, cradle.transform);
                foreach (ParticleSystem ps in puff.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = CureTint;
                }
                List<SFX_Instance> sounds = new List<SFX_Instance>();
                // One-shot sound components are removed, but their sounds are kept and played
                // below at CureVolume. The screenshake component is matched by type name and
                // removed.
                foreach (MonoBehaviour b in puff.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (b is SFX_PlayOneShot shot)
                    {
                        if (shot.sfx != null) sounds.Add(shot.sfx);
                        if (shot.sfxs != null) sounds.AddRange(shot.sfxs);
                        UnityEngine.Object.DestroyImmediate(b);
                    }
                    else if (b != null && b.GetType().Name == "AddScreenshake")
                    {
                        UnityEngine.Object.DestroyImmediate(b);
                    }
                }
                // Detached from the cradle with its world position kept, so destroying the cradle
                // does not take the puff with it.
                puff.transform.SetParent(null, true);
                if (!FinalAscentWeatherApi.Muted(Key) && SFX_Player.instance != null)
                {
                    foreach (SFX_Instance s in sounds)
                        if (s != null) SFX_Player.instance.PlaySFX(s, who.Center, null, null, CureVolume, false);
                }
            }
            finally
            {
                // The cradle is destroyed even if building the puff throws.
                UnityEngine.Object.Destroy(cradle);
            }
        }

        // THE PUFF - the spore burst on every living scout; only the own one keeps its sound and shake.
        private static void Puffs(Character me)
        {
            // One puff per living scout on this client. Only the local scout's puff keeps its
            // sound and screenshake components.
            GameObject prefab = Resources.Load<GameObject>(PuffName);
            if (prefab == null) return;
            GameObject cradle = new GameObject("FA_SporeBloomCradle");
            cradle.SetActive(false);
            try
            {
                foreach (Character c in PlayerHandler.GetAllPlayerCharacters())
                {
                    if (c == null || c.data == null || c.data.dead) continue;
                    GameObject puff = UnityEngine.Object.Instantiate(prefab, c.Center, Quaternion.identity, cradle.transform);
                    foreach (ParticleSystem ps in puff.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = ps.main;
                        main.startColor = BlastTint;
                    }
                    // Other scouts' puffs lose their shake and one-shot sound components, matched
                    // by type name, while still under the inactive cradle.
                    if (c != me)
                    {
                        foreach (MonoBehaviour b in puff.GetComponentsInChildren<MonoBehaviour>(true))
                        {
                            string name = b.GetType().Name;
                            if (name == "AddScreenshake" || name == "SFX_PlayOneShot") UnityEngine.Object.DestroyImmediate(b);
                        }
                    }
                    puff.transform.SetParent(null, true);
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(cradle);
            }
        }

        private static void Gray()
        {
            bool living = SelfZombie;
            // Nothing to do when the scout is not a zombie and the volume is absent or already
            // faded out.
            if (!living && (_gray == null || _gray.weight <= 0f)) return;

            if (_gray == null)
            {
                if (Time.unscaledTime < _grayRetry) return;
                PostHandler post = UnityEngine.Object.FindFirstObjectByType<PostHandler>();
                // Waits for the game's post handler and its volume, looking again every five
                // unscaled seconds.
                if (post == null || post.volume == null) { _grayRetry = Time.unscaledTime + 5f; return; }

                VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
                // Saturation -100 removes all color, and contrast goes up by 12.
                ColorAdjustments ca = profile.Add<ColorAdjustments>(true);
                ca.saturation.overrideState = true;
                ca.saturation.value = -100f;
                ca.contrast.overrideState = true;
                ca.contrast.value = 12f;

                GameObject go = new GameObject("FA_SporeBloomGray");
                UnityEngine.Object.DontDestroyOnLoad(go);
                // Placed on the game volume's layer so the same camera volume mask picks it up.
                go.layer = post.volume.gameObject.layer;
                _gray = go.AddComponent<Volume>();
                _gray.isGlobal = true;
                _gray.priority = 905f;
                _gray.sharedProfile = profile;
                // Created at weight 0 so the view fades into gray instead of jumping.
                _gray.weight = 0f;
            }
            // The weight moves by one per GrayFade seconds of unscaled time, so turning takes one
            // second either way; for example, half a second in, the weight is 0.5.
            _gray.weight = Mathf.MoveTowards(_gray.weight, living ? 1f : 0f, Time.unscaledDeltaTime / GrayFade);
        }

        private static void Bar()
        {
            StaminaBar bar = GUIManager.instance != null ? GUIManager.instance.bar : null;
            if (SelfZombie && bar != null)
            {
                // A different bar object gets its own canvas group, added if missing, and its
                // alpha is saved again.
                if (_barGroup == null || _barGroup.gameObject != bar.gameObject)
                {
                    _barGroup = bar.GetComponent<CanvasGroup>();
                    if (_barGroup == null) _barGroup = bar.gameObject.AddComponent<CanvasGroup>();
                    _barHidden = false;
                }
                // The alpha is saved only once per hiding, so forcing zero every frame does not
                // overwrite it.
                if (!_barHidden) { _barWas = _barGroup.alpha; _barHidden = true; }
                _barGroup.alpha = 0f;
                return;
            }
            if (_barHidden)
            {
                _barHidden = false;
                if (_barGroup != null) _barGroup.alpha = _barWas;
            }
        }

        // THE PROMPT - built once per client, shown while the own zombie may lunge.
        private static void Prompt(Character me)
        {
            // Shown while the local zombie is awake, not lunging, past its cooldown and not
            // climbing.
            bool visible = SelfZombie && me != null && me.data != null && !me.data.passedOut
                && !me.data.fullyPassedOut && !Lunging && Time.time >= _readyAt && !me.data.isClimbing;
            if (!visible)
            {
                if (_hint != null && _hint.activeSelf) _hint.SetActive(false);
                return;
            }

            GUIManager gui = GUIManager.instance;
            // Built once under the HUD canvas and afterwards only toggled; the key mark is read
            // only at build time.
            if (_hint == null)
            {
                if (gui == null || gui.hudCanvas == null) return;
                _hint = FinalAscentUiKit.Node("FA_SporeBloomPrompt", gui.hudCanvas.transform);
                TextMeshProUGUI text = _hint.AddComponent<TextMeshProUGUI>();
                TextMeshProUGUI styled = gui.interactPromptText;            // the interact prompt's own font
                if (styled != null)
                {
                    text.font = styled.font;
                    text.fontSharedMaterial = styled.fontSharedMaterial;
                }
                else if (FinalAscentUiKit.Font != null)
                {
                    text.font = FinalAscentUiKit.Font;
                    text.fontSharedMaterial = FinalAscentUiKit.FontMaterial;
                }
                // The key mark comes first, then the translated bite text.
                text.text = KeyMark(text) + " " + FinalAscentText.Get("weather.x.bite");
                text.fontSize = 26f;
                text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false;
                text.color = FinalAscentUiKit.Chalk;

                // Anchored at the bottom centre and raised 54 units, with room for a single line.
                RectTransform r = FinalAscentUiKit.Rect(_hint);
                r.anchorMin = new Vector2(0.5f, 0f);
                r.anchorMax = new Vector2(0.5f, 0f);
                r.pivot = new Vector2(0.5f, 0f);
                r.sizeDelta = new Vector2(520f, 34f);
                r.anchoredPosition = new Vector2(0f, 54f);
            }
            if (!_hint.activeSelf) _hint.SetActive(true);
        }

        // The secondary binding's key: the first mouse or keyboard path on UseSecondary (right mouse
        // button if none), shown as the game's keyboard sprite, else as "[binding]".
        private static string KeyMark(TextMeshProUGUI text)
        {
            // Looks up UseSecondary without throwing when it is absent. The first binding whose
            // effective path is a keyboard or mouse path wins.
            InputAction action = InputSystem.actions?.FindAction("UseSecondary", false);
            string mouse = null;
            if (action != null) foreach (InputBinding b in action.bindings)
                {
                    string effective = b.effectivePath;               // resolves overrides
                    if (!string.IsNullOrEmpty(effective) && (effective.Contains("<Mouse>") || effective.Contains("<Keyboard>")))
                    {
                        mouse = effective;
                        break;
                    }
                }
            // Right mouse button when no such binding exists.
            mouse = mouse ?? "<Mouse>/rightButton";

            try
            {
                InputSpriteData data = SingletonAsset<InputSpriteData>.Instance;
                if (data != null && data.keyboardSprites != null)
                {
                    // When a sprite tag exists, the sprite asset is set on this text so
                    // TextMeshPro can draw the tag.
                    string tag = data.GetSpriteTagFromInputPathKeyboard(mouse);
                    if (!string.IsNullOrEmpty(tag))
                    {
                        text.spriteAsset = data.keyboardSprites;
                        return tag;
                    }
                }
            }
            catch (Exception) { /* no sprites: the textual fallback below */ }
            // The text fallback uses the action's display string, or RMB when the action is
            // missing.
            return "[" + (action != null ? action.GetBindingDisplayString() : "RMB") + "]";
        }
    }
}
