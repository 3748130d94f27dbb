/*
 * Runs at most one drifting tornado per extreme storm, with the host (the master client, or the
 * player when offline) making every decision and all clients applying it. Each frame Update meters
 * any throw flight, takes over the room's plan when this client becomes host, lets the host plan,
 * spawn, extend and end the tornado, then plays the build-up sound from the current plan. The plan
 * text "seq|T0|x|y|z|die[|gen]" and the path text "id|R:X:Z;R:X:Z;..." live in Photon room custom
 * properties; the host keeps local copies, clients read the room, and each side caches its last
 * parse by text. The per-tornado methods (Register, Steer, LetGo, Throw, Shield then Unshield)
 * read that same parsed plan, so every client places, scales and ends a tornado the same way from
 * shared time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // The tornado of the extreme storm. The host plans a build-up near the
    // group, spawns PEAK's tornado and drifts it along a path shared through
    // room properties; catching someone throws them away, and PEAK's "Die"
    // switch ends it.
    internal sealed class FinalAscentTornado : MonoBehaviour
    {
        /// <summary>
        /// Prefix for every log line written here.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Weather key passed to the weather, perma and fierceness helpers for this storm.
        /// </summary>
        internal const string Key = "storm";
        private const string Prefab = "Tornado";
        /// <summary>
        /// Register only adopts a tornado whose first instantiation datum equals this string and
        /// whose second is an int id.
        /// </summary>
        internal const string Marker = "TFA.x.storm";

        /// <summary>
        /// Room property key holding the plan text.
        /// </summary>
        private const string PlanKey = "APXET";
        /// <summary>
        /// Room property key holding the path text.
        /// </summary>
        private const string PathKey = "APXETW";

        // Build-up length before the spawn.
        internal const float BuildUp = 10f;

        // How long the build-up sound fades after the spawn.
        private const float BuildFade = 4f;
        /// <summary>
        /// Spawn ring around the group centre, in meters: each try picks a random distance between
        /// SpawnLeast and SpawnMost.
        /// </summary>
        private const float SpawnLeast = 90f;
        private const float SpawnMost = 110f;
        /// <summary>
        /// First-pass spawn rules, in meters: at least SpawnClear from any living scout, at most
        /// SpawnRise above or below the centre, at least FireClear from any campfire.
        /// </summary>
        private const float SpawnClear = 60f;
        private const float SpawnRise = 60f;
        private const float FireClear = 40f;
        /// <summary>
        /// Lookahead is the seconds of path kept beyond max(age, BuildUp).
        /// </summary>
        private const float Interval = 8f;      // path knots, seconds apart
        private const float Lookahead = 15f;

        // Pull toward the group, from BiasStart up to BiasEnd over BiasRamp
        // seconds of path.
        private const float BiasStart = 0.3f, BiasEnd = 0.7f, BiasRamp = 40f;
        /// <summary>
        /// Used instead of the ramp when the last knot is within NearMeters of the group, so the
        /// path stops homing in once it is close.
        /// </summary>
        private const float BiasNear = 0.1f;    // inside NearMeters of the group
        private const float NearMeters = 20f;
        /// <summary>
        /// Largest height change, in meters, allowed between one knot and the next.
        /// </summary>
        private const float StepRise = 40f;

        /// <summary>
        /// Probe's ray starts SnapAbove world units above the reference height and reaches
        /// SnapBelow under it; these are not converted from meters.
        /// </summary>
        internal const float SnapAbove = 40f;
        internal const float SnapBelow = 120f;
        /// <summary>
        /// Seconds before the storm's span runs out at which the host ends the tornado.
        /// </summary>
        private const float DieLead = 5f;
        /// <summary>
        /// Shrink is scale lost per second while dying; Grow is the rate of the Size curve after
        /// build-up.
        /// </summary>
        internal const float Shrink = 0.2f;
        internal const float Grow = 0.35f;
        /// <summary>
        /// Flat distance, in meters, from the group centre beyond which the host ends a live
        /// tornado.
        /// </summary>
        private const float LoseRange = 300f;
        /// <summary>
        /// Regrow is seconds after Die before a new gen may begin; RegrowRetry spaces repeated
        /// Begin attempts.
        /// </summary>
        private const float Regrow = 6f;
        private const float RegrowRetry = 5f;
        /// <summary>
        /// Seconds after Spawn before a tornado that cannot be found counts as gone.
        /// </summary>
        private const float MissingGrace = 5f;
        /// <summary>
        /// Sentinel for "no id yet" in the per-id markers and the path cache.
        /// </summary>
        private const int None = int.MinValue;
        /// <summary>
        /// Host plan updates run at most once per HostEvery seconds; EchoGrace is how long the host
        /// waits for its plan to show up in the room.
        /// </summary>
        private const float HostEvery = 0.25f;
        private const float EchoGrace = 5f;

        /// <summary>
        /// State shared by the single installed component and the static per-tornado entry points.
        /// </summary>
        private static FinalAscentTornado _instance;
        private static bool _wasHost;
        private static bool _wasLive;
        private static float _spawnedAt;
        private static float _hostDue;
        private static float _regrowDue;
        private static bool _prefabTold;
        private static string _planSeen;
        private static Plan _plan;
        private static string _pathSeen;

        /// <summary>
        /// Linear rolloff range of the build-up sound, in world units.
        /// </summary>
        private const float VoiceNear = 12f, VoiceFar = 220f;
        private static GameObject _voiceHome;
        private static AudioSource[] _voices;
        private static float _shakeDue;

        /// <summary>
        /// Velocity change given to each ragdoll part of a thrown local player.
        /// </summary>
        private const float FlingOut = 14f, FlingUp = 6f;
        private const float IgnoreSeconds = 6f;
        private const float MarkSeconds = 12f;
        /// <summary>
        /// OrbitLeave is compared with a raw world-unit distance; FootPace is world units per
        /// second of vertical ground following.
        /// </summary>
        private const float OrbitLeave = 30f;
        private const float FootPace = 25f;

        /// <summary>
        /// Flight metering for the local player after a throw; _flightFrom holds the throw time, or
        /// -1 when no flight is being measured.
        /// </summary>
        private static Vector3 _flightLast;
        private static float _flightMeters;
        private const float FlightMost = 25f;

        /// <summary>
        /// Layers counted as ground by Probe and Shield.
        /// </summary>
        internal static readonly int Ground = LayerMask.GetMask("Terrain", "Map");
        private static string _planText = "";
        private static string _pathText = "";
        /// <summary>
        /// Starts far in the past so the echo check in HostTick can act at once.
        /// </summary>
        private static float _wroteAt = -100f;
        /// <summary>
        /// Per-id markers reset to None by Adopt and by HostTick when the storm stops, so each id
        /// gets one attempt, one spawn and one log line.
        /// </summary>
        private static int _triedFor = None;
        private static int _spawnedFor = None;
        private static int _missingFor = None;
        private static int _failTold = None;
        /// <summary>
        /// NaN makes Next probe the ground under the last knot before stepping.
        /// </summary>
        private static float _lastY = float.NaN;
        /// <summary>
        /// Semicolon-terminated list of places that have already logged a failure.
        /// </summary>
        private static string _broke = "";
        /// <summary>
        /// Id parsed from the head of the cached path text; Points compares it with the caller's
        /// id.
        /// </summary>
        private static int _pathSeq = None;
        /// <summary>
        /// Path is the shared cache of the parsed path; NoPath is the shared empty list returned
        /// for any other id, so callers copy before changing either.
        /// </summary>
        private static readonly List<Point> Path = new List<Point>();
        private static readonly List<Point> NoPath = new List<Point>();

        /// <summary>
        /// Parallel arrays indexed together; the same clip appears twice at different pitches.
        /// </summary>
        private static readonly string[] VoiceNames = { "Au_SpinLoop", "Au_SpinLoop", "Au_Ambience_WindRough", "Au_Wind_Loop" };
        private static readonly float[] VoiceLoud = { 0.7f, 0.5f, 0.8f, 0.6f };
        private static readonly float[] VoicePitch = { 0.62f, 0.81f, 0.9f, 0.75f };

        /// <summary>
        /// References into the tornado's own private fields, read and written directly.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Tornado, PhotonView> ViewOf = AccessTools.FieldRefAccess<Tornado, PhotonView>("view");
        private static readonly AccessTools.FieldRef<Tornado, bool> DyingOf = AccessTools.FieldRefAccess<Tornado, bool>("dying");
        private static readonly AccessTools.FieldRef<Tornado, float> LifeOf = AccessTools.FieldRefAccess<Tornado, float>("lifeTime");
        private static readonly AccessTools.FieldRef<Tornado, Vector3> PosOf = AccessTools.FieldRefAccess<Tornado, Vector3>("tornadoPos");
        internal static readonly AccessTools.FieldRef<Tornado, List<Character>> CaughtOf = AccessTools.FieldRefAccess<Tornado, List<Character>>("caughtCharacters");
        internal static readonly AccessTools.FieldRef<Tornado, List<Character>> IgnoredOf = AccessTools.FieldRefAccess<Tornado, List<Character>>("ignoredCharacters");

        /// <summary>
        /// Maps each adopted tornado to the plan id from its instantiation data.
        /// </summary>
        private static readonly Dictionary<Tornado, int> Ours = new Dictionary<Tornado, int>();
        /// <summary>
        /// Smoothed ground height per tornado instance id, used by Place.
        /// </summary>
        private static readonly Dictionary<int, float> FootY = new Dictionary<int, float>();
        /// <summary>
        /// Instance ids this client has already destroyed; OursFor skips them so a destroyed
        /// tornado is not found again before Unity releases it.
        /// </summary>
        private static readonly HashSet<int> Gone = new HashSet<int>();
        private static readonly List<Tornado> Stale = new List<Tornado>();
        private static float _flightFrom = -1f;
        /// <summary>
        /// Characters Shield added to the ignored list this round; Unshield removes exactly these.
        /// </summary>
        private static readonly List<Character> Covered = new List<Character>();

        /// <summary>
        /// One tornado's plan as shared through the room.
        /// </summary>
        internal sealed class Plan
        {
            /// <summary>
            /// Seq is the weather sequence it belongs to; T0 is its start on the weather clock; Gen
            /// counts regrowths within the same storm.
            /// </summary>
            internal int Seq;
            internal double T0;
            internal Vector3 Spawn;
            internal int Gen;
            /// <summary>
            /// Id used for the path text and the instantiation data; see IdOf.
            /// </summary>
            internal int Id { get { return IdOf(Seq, Gen); } }
            /// <summary>
            /// Age in seconds at which dying began, or -1 while alive.
            /// </summary>
            internal float Die = -1f;
        }

        /// <summary>
        /// A path knot: the tornado passes near (X, Z) at plan age R seconds.
        /// </summary>
        internal struct Point { internal float R, X, Z; }

        /// <summary>
        /// Gen 0 keeps the sequence, later gens are negative: seq 7 gen 0 gives 7, seq 7 gen 2
        /// gives -7002, so ids stay apart while gen stays under 1000.
        /// </summary>
        internal static int IdOf(int seq, int gen) { return gen > 0 ? -(seq * 1000 + gen) : seq; }
        /// <summary>
        /// True when this storm is set permanent and runs extreme; only then do retries and
        /// regrowths happen.
        /// </summary>
        private static bool Endless { get { return FinalAscentPerma.Is(Key) && FinalAscentWeather.RunsExtreme(Key); } }

        /// <summary>
        /// Creates the driver once; later calls return early, and the object survives scene loads.
        /// </summary>
        internal static void Install()
        {
            if (_instance != null) return;
            var go = new GameObject("FA_Tornado");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentTornado>();
        }

        /// <summary>
        /// Converts meters to world units.
        /// </summary>
        private static float Units(float meters) { return meters / CharacterStats.unitsToMeters; }
        /// <summary>
        /// Offline play counts as host.
        /// </summary>
        private static bool Host { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }
        private static double Now { get { return FinalAscentWeatherCycle.Now(); } }

        private static bool LiveHere()
        {
            return FinalAscentWeather.RunsExtreme(Key) && FinalAscentPlace.InRun();
        }
        /// <summary>
        /// Order matters: Adopt runs before HostTick so a new host continues the room's plan, and
        /// _wasLive is updated only after HostTick because HostTick reads the previous frame's
        /// value.
        /// </summary>
        private void Update()
        {
            try
            {
                Flight();
                var live = LiveHere();
                var host = Host;
                if (host && !_wasHost) Adopt();
                _wasHost = host;
                if (host) HostTick(live);
                _wasLive = live;
                Voice(live ? Current() : null);
            }
            catch (Exception ex) { Broke("driver", ex); }
        }

        // Says what broke, once for each place.
        internal static void Broke(string where, Exception ex)
        {
            if (_broke.Contains(where + ";")) return;
            _broke += where + ";";
            Plugin.Log.LogWarning(Tag + " Tornado (" + where + ") failed: " + ex.Message);
        }
        /// <summary>
        /// Returns null when not in a room, when the key is absent, or when the value is not a
        /// string.
        /// </summary>
        private static string RoomText(string key)
        {
            var hash = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            object value;
            return hash != null && hash.TryGetValue(key, out value) ? value as string : null;
        }
        /// <summary>
        /// The host reads its own copy so its changes take effect before the room echoes them back;
        /// clients see "" when the property is absent.
        /// </summary>
        private static string PlanText { get { return Host ? _planText : RoomText(PlanKey) ?? ""; } }
        private static string PathText { get { return Host ? _pathText : RoomText(PathKey) ?? ""; } }

        /// <summary>The live plan of the storm that is applied here, or null.</summary>
        internal static Plan Current()
        {
            var plan = Parsed();
            return plan != null && LiveHere() && plan.Seq == FinalAscentWeather.Seq
                ? plan : null;
        }

        /// <summary>
        /// Re-parses only when the text changes; a malformed or empty text caches null until the
        /// text changes again. Six fields mean gen 0, seven carry the gen, any other count gives
        /// null.
        /// </summary>
        private static Plan Parsed()
        {
            var text = PlanText;
            if (text == _planSeen) return _plan;
            _planSeen = text;
            _plan = null;
            var bits = text.Split('|');
            var en = CultureInfo.InvariantCulture;
            const NumberStyles ns = NumberStyles.Float;
            int gen = 0;
            if ((bits.Length == 6
                    || (bits.Length == 7 && int.TryParse(bits[6], NumberStyles.Integer, en, out gen)))
                && int.TryParse(bits[0], NumberStyles.Integer, en, out int seq)
                && double.TryParse(bits[1], ns, en, out double t0)
                && float.TryParse(bits[2], ns, en, out float sx)
                && float.TryParse(bits[3], ns, en, out float sy)
                && float.TryParse(bits[4], ns, en, out float sz)
                && float.TryParse(bits[5], ns, en, out float die))
                _plan = new Plan { Seq = seq, T0 = t0, Spawn = new Vector3(sx, sy, sz), Die = die, Gen = gen };
            return _plan;
        }

        /// <summary>
        /// "R" round-trip formatting lets every client parse exactly the host's numbers; the gen
        /// field is left out at 0, which Parsed reads back as gen 0.
        /// </summary>
        private static string Write(Plan plan)
        {
            var en = CultureInfo.InvariantCulture;
            return plan.Seq.ToString(en) + '|' + plan.T0.ToString("R", en) + '|' + plan.Spawn.x.ToString("R", en)
                + '|' + plan.Spawn.y.ToString("R", en) + '|' + plan.Spawn.z.ToString("R", en) + '|' + plan.Die.ToString("R", en)
                + (plan.Gen > 0 ? "|" + plan.Gen.ToString(en) : "");
        }

        /// <summary>
        /// Takes a plan id, not a weather sequence. Parses the path text when it changes, e.g.
        /// "7|10:3:4;18:9:2" gives id 7 and knots (R 10, 3, 4) and (R 18, 9, 2); knots without
        /// exactly three numbers are skipped.
        /// </summary>
        internal static List<Point> Points(int seq)
        {
            var text = PathText;
            if (text != _pathSeen)
            {
                _pathSeen = text;
                _pathSeq = None;
                Path.Clear();
                int bar = text.IndexOf('|');
                var en = CultureInfo.InvariantCulture;
                const NumberStyles ns = NumberStyles.Float;
                if (bar > 0 && int.TryParse(text.Substring(0, bar), NumberStyles.Integer, en, out int set))
                {
                    _pathSeq = set;
                    foreach (var bit in text.Substring(bar + 1).Split(';'))
                    {
                        var two = bit.Split(':');
                        if (two.Length == 3 && float.TryParse(two[0], ns, en, out float r)
                            && float.TryParse(two[1], ns, en, out float x)
                            && float.TryParse(two[2], ns, en, out float z))
                            Path.Add(new Point { R = r, X = x, Z = z });
                    }
                }
            }
            // A path of another storm reads as no path.
            return _pathSeq == seq ? Path : NoPath;
        }

        /// <summary>
        /// Serializes knots with at most three decimals, so clients see positions rounded to 0.001.
        /// </summary>
        private static string Write(int seq, List<Point> points)
        {
            var en = CultureInfo.InvariantCulture;
            var str = new StringBuilder(seq.ToString(en)).Append('|');
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0) str.Append(';');
                str.Append(points[i].R.ToString("0.###", en)).Append(':')
                    .Append(points[i].X.ToString("0.###", en)).Append(':')
                    .Append(points[i].Z.ToString("0.###", en));
            }
            return str.ToString();
        }

        /// <summary>
        /// A null argument leaves that text alone and "" clears it; the local copies and the write
        /// time are updated even offline, where no room properties exist.
        /// </summary>
        private static void Publish(string plan, string path)
        {
            if (plan != null) _planText = plan;
            if (path != null) _pathText = path;
            _wroteAt = Time.unscaledTime;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            var set = new Hashtable();
            // null deletes the key.
            if (plan != null) set[PlanKey] = plan.Length > 0 ? (object)plan : null;
            if (path != null) set[PathKey] = path.Length > 0 ? (object)path : null;
            PhotonNetwork.CurrentRoom.SetCustomProperties(set);
        }

        /// <summary>
        /// Takes the room's current texts as the host copies and clears the per-id markers, so the
        /// new host re-decides spawning and logging from the room state.
        /// </summary>
        private static void Adopt()
        {
            _planText = RoomText(PlanKey) ?? "";
            _pathText = RoomText(PathKey) ?? "";
            _triedFor = _spawnedFor = _missingFor = _failTold = None;
            _lastY = float.NaN;
        }

        /// <summary>
        /// Called each frame on the host: retires a plan that never reached the room, clears
        /// everything when the storm stops, starts a plan for a new sequence, regrows after death,
        /// ends the tornado, spawns it after build-up and keeps its path long enough.
        /// </summary>
        private static void HostTick(bool live)
        {
            // Our plan never reached the room: forget it.
            if (PhotonNetwork.InRoom && _planText.Length > 0
                && RoomText(PlanKey) == null && Time.unscaledTime - _wroteAt > EchoGrace)
            { _planText = ""; _pathText = ""; }
            // Clears the room once, either on the frame the storm stops or while a stale plan text
            // is still held.
            if (!live)
            {
                if (_wasLive || _planText.Length > 0)
                {
                    Publish("", "");
                    _triedFor = _spawnedFor = _missingFor = _failTold = None;
                    _lastY = float.NaN;
                }
                return;
            }
            // No planning while this flag is set.
            if (FinalAscentBuilder.Building) return;
            var seq = FinalAscentWeather.Seq;
            var plan = Parsed();
            // No plan for this sequence: the first attempt is immediate, later attempts only
            // happen for endless storms and at most every RegrowRetry seconds.
            if (plan == null || plan.Seq != seq)
            {
                if (_triedFor != seq)
                {
                    _triedFor = seq;
                    _regrowDue = Time.unscaledTime + RegrowRetry;
                    Begin(seq, 0);
                }
                else if (Endless && Time.unscaledTime >= _regrowDue)
                {
                    _regrowDue = Time.unscaledTime + RegrowRetry;
                    Begin(seq, 0);
                }
                return;
            }
            // Everything below is throttled to once per HostEvery seconds.
            if (Time.unscaledTime < _hostDue) return;
            _hostDue = Time.unscaledTime + HostEvery;
            // Plan age in seconds on the shared weather clock.
            var age = (float)FinalAscentWeatherCycle.Gap(plan.T0, Now);

            // Dead and faded: regrown at a new gen while the storm lasts.
            if (plan.Die >= 0f && age >= plan.Die + Regrow && Endless)
            {
                // Regrowth is also spaced by RegrowRetry so a failing Begin is not repeated every
                // tick.
                if (Time.unscaledTime >= _regrowDue)
                {
                    _regrowDue = Time.unscaledTime + RegrowRetry;
                    Begin(seq, plan.Gen + 1);
                }
                return;
            }

            var tornado = OursFor(plan.Id);
            // Only a live plan can be ended. Example: a span of 300 s that has run 296 s leaves 4
            // s, which is within DieLead, so it dies down.
            if (plan.Die < 0f)
            {
                var span = FinalAscentWeather.Span;
                var running = FinalAscentWeatherCycle.RunningFor();
                if (span > 0f && running >= 0d && span - running <= DieLead)
                    End(plan, age, "the storm ends");
                else if (tornado != null && Centre(out var pos)
                    && Flat(pos - tornado.transform.position) > Units(LoseRange))
                    End(plan, age, "the group is out of reach");
            }

            // A dying tornado still counts as active until its Die age, so it can spawn and its
            // path keeps growing until then.
            bool active = plan.Die < 0f || age < plan.Die;
            // Spawns once per id, after build-up and only when no tornado for this id is found.
            if (tornado == null && active && age >= BuildUp && _spawnedFor != plan.Id) Spawn(plan);
            // Spawned but gone: a new one builds up.
            else if (tornado == null && plan.Die < 0f && _spawnedFor == plan.Id && Endless
                    && Time.unscaledTime - _spawnedAt > MissingGrace
                    && Time.unscaledTime >= _regrowDue)
            {
                _regrowDue = Time.unscaledTime + RegrowRetry;
                // The missing note is logged once per id even if regrowth repeats.
                if (_missingFor != plan.Id)
                { _missingFor = plan.Id; Plugin.Log.LogInfo(Tag + " Tornado: missing - a new one builds up."); }
                Begin(seq, plan.Gen + 1);
                return;
            }
            if (active) Extend(plan, age);
        }

        /// <summary>
        /// Starts a new plan for (seq, gen): it needs the prefab to load and at least one living,
        /// non-bot, non-zombie scout, and logs a failure only once per id.
        /// </summary>
        private static void Begin(int seq, int gen)
        {
            if (Resources.Load<GameObject>(Prefab) == null)
            { if (FirstFail(seq, gen)) Plugin.Log.LogInfo(Tag + " Tornado: PEAK's prefab 'Tornado' missing - the extreme storm runs as a normal storm."); return; }
            if (!_prefabTold) { _prefabTold = true; Plugin.Log.LogInfo(Tag + " Tornado: PEAK's prefab 'Tornado' found."); }

            if (!Centre(out var centre))
            { if (FirstFail(seq, gen)) Plugin.Log.LogInfo(Tag + " Tornado: no living scout - none this time."); return; }
            var spawn = PickSpawn(centre);
            // T0 is the current shared time, so build-up and the path start now for every client.
            var plan = new Plan { Seq = seq, T0 = Now, Spawn = spawn, Die = -1f, Gen = gen };
            _lastY = spawn.y;
            // Two knots at the spawn.
            var first = new List<Point>
            {
                new Point { R = BuildUp, X = spawn.x, Z = spawn.z },
                new Point { R = BuildUp, X = spawn.x, Z = spawn.z },
            };
            // The path is keyed by plan.Id, so a path from an older gen reads as empty for the new
            // plan.
            Publish(Write(plan), Write(plan.Id, first));
            // Grows the two spawn knots to at least three plus lookahead right away, since PathAt
            // needs three knots.
            Extend(plan, 0f);
            Plugin.Log.LogInfo(Tag + string.Format(
                " Tornado{0}: builds up {1:0} m from the group " +
                "at ({2:0}, {3:0}, {4:0}), spawns in {5:0} s.",
                gen > 0 ? " " + (gen + 1) : "", Flat(spawn - centre) * CharacterStats.unitsToMeters,
                spawn.x, spawn.y, spawn.z, BuildUp));
        }

        // Logs once per id.
        private static bool FirstFail(int seq, int gen)
        {
            var id = IdOf(seq, gen);
            if (_failTold == id) return false;
            _failTold = id;
            return true;
        }

        /// <summary>
        /// Die is clamped to 0 or more; the path is left as is so the tornado keeps drifting while
        /// it shrinks.
        /// </summary>
        private static void End(Plan plan, float age, string why)
        {
            plan.Die = Mathf.Max(age, 0f);
            Publish(Write(plan), null);
            Plugin.Log.LogInfo(Tag + " Tornado: dies down (" + why + ").");
        }

        /// <summary>
        /// _spawnedFor is set before instantiating, so a failed spawn is not retried every tick for
        /// the same id.
        /// </summary>
        private static void Spawn(Plan plan)
        {
            _spawnedFor = plan.Id;
            _spawnedAt = Time.unscaledTime;
            // The marker and the id travel in the instantiation data for Register on every client.
            if (PhotonNetwork.InstantiateRoomObject(Prefab, plan.Spawn, Quaternion.identity, 0,
                new object[] { Marker, plan.Id }) == null)
            { Plugin.Log.LogWarning(Tag + " Tornado: could not be placed - the extreme storm runs as a normal storm."); return; }
            Plugin.Log.LogInfo(Tag + string.Format(
                " Tornado: touches down (level {0}, throws from ",
                FinalAscentWeatherApi.Level(Key)) + string.Format(
                "{0:0} m, drifts {1:0.#} m/s).", ThrowHeight() * CharacterStats.unitsToMeters, Speed()));
        }

        // Keeps some seconds of path ahead, and drops knots long passed.
        private static void Extend(Plan plan, float age)
        {
            // Works on a copy because Points returns a shared list.
            var points = new List<Point>(Points(plan.Id));
            if (points.Count == 0) return;   // not written yet, or wrong storm
            bool changed = false;
            // Example: at age 30 knots are added until the last one reaches R 45, at most eight
            // per call, and always until there are three.
            float keep = Mathf.Max(age, BuildUp) + Lookahead;
            for (int guard = 0; guard < 8
                && (points.Count < 3 || points[points.Count - 1].R < keep); guard++)
            {
                points.Add(Next(plan, points[points.Count - 1]));
                changed = true;
            }

            // PathAt's first segment ends at the midpoint of knots 1 and 2, so once age is 2 s
            // past it knot 0 is no longer used; three knots always remain.
            while (points.Count > 3 && age > (points[1].R + points[2].R) * 0.5f + 2f)
            { points.RemoveAt(0); changed = true; }
            if (changed) Publish(null, Write(plan.Id, points));
        }

        /// <summary>
        /// Produces the next knot: a random heading blended toward the group centre, walked for one
        /// step of Speed, and checked for ground, slope and rest areas.
        /// </summary>
        private static Point Next(Plan plan, Point last)
        {
            // After a reset, starts from the ground under the last knot, or from the spawn height
            // when the ray misses.
            if (float.IsNaN(_lastY))
                _lastY = Probe(new Vector3(last.X, 0f, last.Z), plan.Spawn.y, out var ground) ? ground : plan.Spawn.y;
            var from = new Vector3(last.X, _lastY, last.Z);
            // A step takes between 6.8 and 9.2 seconds of path time.
            var step = Interval * UnityEngine.Random.Range(0.85f, 1.15f);
            var length = Units(Speed()) * step;
            var circle = UnityEngine.Random.insideUnitCircle.normalized;
            var heading = new Vector3(circle.x, 0f, circle.y);
            if (Centre(out var centre))
            {
                var toward = centre - from;
                toward.y = 0f;
                // Example: last.R 30 gives (30 - 10) / 40 = 0.5 along the ramp, a bias of 0.5;
                // within NearMeters of the group it is 0.1.
                var bias = toward.magnitude < Units(NearMeters) ? BiasNear
                    : Mathf.Lerp(BiasStart, BiasEnd, Mathf.Clamp01((last.R - BuildUp) / BiasRamp));
                if (toward.sqrMagnitude > 0.01f)
                    heading = (heading * (1f - bias) + toward.normalized * bias).normalized;
            }
            // Tries the heading first, then wider turns on alternating sides; a candidate is
            // skipped when the ray misses, when it climbs or drops more than StepRise, or when it
            // lands in a rest area.
            foreach (var turn in new[] { 0f, 30f, -30f, 60f, -60f, 100f, -100f, 150f, -150f })
            {
                var at = from + Quaternion.Euler(0f, turn, 0f) * heading * length;
                if (!Probe(at, from.y, out var y) || Mathf.Abs(y - from.y) > Units(StepRise)) continue;
                at.y = y;
                if (FinalAscentRestPause.AreaAt(at) != null) continue;
                _lastY = y;
                return new Point { R = last.R + step, X = at.x, Z = at.z };
            }
            // No turn worked: the knot stays in place while time still advances, so the tornado
            // pauses there.
            return new Point { R = last.R + step, X = last.X, Z = last.Z };
        }

        /// <summary>
        /// Two passes of 24 random tries on the spawn ring; the first pass applies the height,
        /// scout, rest-area and campfire rules, the second takes the first try that hits ground.
        /// </summary>
        private static Vector3 PickSpawn(Vector3 centre)
        {
            var fires = FindObjectsByType<Campfire>(FindObjectsSortMode.None);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int tries = 0; tries < 24; tries++)
                {
                    var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    var distance = Units(UnityEngine.Random.Range(SpawnLeast, SpawnMost));
                    var at = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    if (!Probe(at, centre.y, out var y)) continue;
                    at.y = y;
                    // The second pass takes any ground.
                    if (pass == 0 && (Mathf.Abs(y - centre.y) > Units(SpawnRise)
                        || NearScout(at, Units(SpawnClear))
                        || FinalAscentRestPause.AreaAt(at) != null
                        || NearFire(fires, at)))
                        continue;
                    return at;
                }
            }
            // When no try hits ground, it falls back to a point 100 m along z, scaled by UphillZ,
            // at the centre's height.
            return centre + new Vector3(0f, 0f, Units(100f) * FinalAscentDescentRules.UphillZ);
        }

        /// <summary>
        /// Counts living non-bot characters within range on the flat; zombies count here, unlike in
        /// Centre.
        /// </summary>
        private static bool NearScout(Vector3 at, float range)
        {
            foreach (var one in Character.AllCharacters)
                if (one != null && one.data != null && !one.data.dead && !one.isBot && Flat(one.Center - at) < range)
                    return true;
            return false;
        }

        /// <summary>
        /// Uses full 3D distance, unlike the flat checks elsewhere.
        /// </summary>
        private static bool NearFire(Campfire[] fires, Vector3 at)
        {
            foreach (var fire in fires)
                if (fire != null && Vector3.Distance(fire.transform.position, at) < Units(FireClear))
                    return true;
            return false;
        }

        /// <summary>
        /// Casts down from refY + SnapAbove over SnapAbove + SnapBelow, so only ground between 120
        /// units below and 40 units above refY is found; on a miss y is refY and the result is
        /// false.
        /// </summary>
        internal static bool Probe(Vector3 at, float refY, out float y)
        {
            if (Physics.Raycast(new Vector3(at.x, refY + SnapAbove, at.z), Vector3.down, out var hit,
                SnapAbove + SnapBelow, Ground, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
                return true;
            }
            y = refY;
            return false;
        }

        /// <summary>
        /// Average centre of living, non-bot, non-zombie characters; zero and false when there are
        /// none.
        /// </summary>
        private static bool Centre(out Vector3 centre)
        {
            centre = Vector3.zero;
            int count = 0;
            foreach (var one in Character.AllCharacters)
            {
                if (one != null && one.data != null && !one.data.dead && !one.isBot && !one.isZombie)
                {
                    centre += one.Center;
                    count++;
                }
            }
            if (count > 0) centre /= count;
            return count > 0;
        }

        /// <summary>
        /// Horizontal length, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>
        /// Drift speed in meters per second; the nightmare setting overrides the level.
        /// </summary>
        private static float Speed()
        {
            if (FinalAscentWeatherApi.Nightmare(Key)) return 6f;
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed: return 3.2f;
                case ApoLevel.Extreme: return 4.8f;
                case ApoLevel.Impossible: return 5.4f;
                default: return 4.2f;
            }
        }

        /// <summary>
        /// Height above the tornado base, converted to world units, beyond which a caught character
        /// is let go; the value is picked from four choices by this storm's fierceness.
        /// </summary>
        internal static float ThrowHeight()
        {
            return Units(FinalAscentFierce.Pick(Key, 45f, 70f, 100f, 145f));
        }

        // The build-up sound at the spawn: swells over the build-up, fades
        // after the spawn.
        private static void Voice(Plan plan)
        {
            float loud = 0f, age = 0f;
            if (plan != null && (plan.Die < 0f || plan.Die > BuildUp))
            {
                age = (float)FinalAscentWeatherCycle.Gap(plan.T0, Now);
                if (age >= 0f && age < BuildUp) loud = Mathf.Pow(age / BuildUp, 1.6f);
                else if (age >= BuildUp) loud = 1f - (age - BuildUp) / BuildFade;
            }
            loud = Mathf.Clamp01(loud);
            if (_voices == null)
            {
                // Sources are created only when something is audible and build-up is not yet over.
                if (loud <= 0f || age > BuildUp) return;
                BuildVoice();
            }
            // If the sound object was destroyed, the array is dropped so a later build-up creates
            // it again.
            if (_voiceHome == null) { _voices = null; return; }
            if (plan != null) _voiceHome.transform.position = plan.Spawn + Vector3.up * 3f;
            // Scales every track by the shared weather audibility.
            var heard = FinalAscentFlood.WeatherHeard;
            for (int i = 0; i < _voices.Length; i++)
            {
                var voice = _voices[i];
                if (voice == null) continue;
                voice.volume = VoiceLoud[i] * loud * heard;
                if (loud > 0f && !voice.isPlaying)
                {
                    voice.Play();
                    // A random start point keeps the duplicated clip from playing in phase with
                    // itself.
                    voice.time = UnityEngine.Random.Range(0f, Mathf.Max(0.01f, voice.clip.length - 0.05f));
                }
                else if (loud <= 0f && voice.isPlaying) voice.Stop();
            }
            // Camera shake near the spawn during the last four seconds of build-up, every 0.2 s,
            // growing with loudness.
            if (plan != null && age > 6f && age < BuildUp && Time.time >= _shakeDue && GamefeelHandler.instance != null)
            {
                _shakeDue = Time.time + 0.2f;
                GamefeelHandler.instance.AddPerlinShakeProximity(plan.Spawn, 2f * loud, 0.4f, 15f, Units(150f));
            }
        }

        /// <summary>
        /// Creates one looping 3D source per track; a track whose clip is not found stays null and
        /// Voice skips it.
        /// </summary>
        private static void BuildVoice()
        {
            _voiceHome = new GameObject("FA_TornadoBuildUp");
            DontDestroyOnLoad(_voiceHome);
            _voices = new AudioSource[VoiceNames.Length];
            int found = 0;
            for (int i = 0; i < VoiceNames.Length; i++)
            {
                var clip = FinalAscentLarder.Sound(VoiceNames[i]);
                if (clip == null) continue;
                var voice = _voiceHome.AddComponent<AudioSource>();
                voice.clip = clip;
                voice.loop = true;
                voice.playOnAwake = false;
                voice.pitch = VoicePitch[i];
                voice.spatialBlend = 1f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voice.minDistance = VoiceNear;
                voice.maxDistance = VoiceFar;
                voice.dopplerLevel = 0f;
                voice.volume = 0f;
                voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _voices[i] = voice;
                found++;
            }
            Plugin.Detail(string.Format("{0} Tornado build-up sound: {1} of {2} tracks found.", Tag, found, VoiceNames.Length));
        }

        /// <summary>
        /// Adopts a tornado only when its instantiation data carries the marker and an int id; its
        /// lifeTime field is set to float.MaxValue, leaving ending to Steer.
        /// </summary>
        internal static void Register(Tornado one)
        {
            var view = one != null ? one.GetComponent<PhotonView>() : null;
            var data = view != null ? view.InstantiationData : null;
            if (data == null || data.Length < 2 || !(data[0] is string marker) || marker != Marker
                || !(data[1] is int seq))
                return;
            Ours[one] = seq;
            LifeOf(one) = float.MaxValue;
            Plugin.Detail(string.Format("{0} Tornado registered (switch {1}, view {2}).", Tag, seq, view.ViewID));
        }

        /// <summary>
        /// seq is None when the tornado is not adopted.
        /// </summary>
        internal static bool IsOurs(Tornado one, out int seq)
        {
            seq = None;
            return one != null && Ours.TryGetValue(one, out seq);
        }

        /// <summary>
        /// Prunes entries whose tornado Unity has destroyed, and skips ones this client destroyed;
        /// if several match, the last one found is returned.
        /// </summary>
        private static Tornado OursFor(int seq)
        {
            Tornado found = null;
            Stale.Clear();
            foreach (var pair in Ours)
            {
                if (pair.Key == null) Stale.Add(pair.Key);
                else if (pair.Value == seq && !Gone.Contains(pair.Key.GetInstanceID())) found = pair.Key;
            }
            foreach (var gone in Stale) Ours.Remove(gone);
            return found;
        }

        /// <summary>
        /// Zero through build-up, then rising toward 1: one second after build-up about 0.30, five
        /// seconds after about 0.83.
        /// </summary>
        private static float Size(float age)
        {
            return age <= BuildUp ? 0f : 1f - Mathf.Exp(-Grow * (age - BuildUp));
        }

        /// <summary>
        /// Run per tornado each frame on every client. With no matching plan it shrinks by Shrink
        /// per second from its current scale; otherwise it follows the path and the Size curve.
        /// Since Size stays below 1, a dying tornado reaches zero in under 5 s, before Regrow's 6
        /// s.
        /// </summary>
        internal static void Steer(Tornado one, int seq)
        {
            var dt = Time.deltaTime;
            var plan = Current();
            float scale;
            bool dying;
            if (plan == null || plan.Id != seq)
            {
                dying = true;
                scale = Mathf.MoveTowards(one.transform.localScale.x, 0f, Shrink * dt);
            }
            else
            {
                var age = (float)FinalAscentWeatherCycle.Gap(plan.T0, Now);
                dying = plan.Die >= 0f && age >= plan.Die;
                // Example: Die 20 gives Size about 0.970, which shrinks to zero about 4.85 s
                // later.
                scale = dying ? Mathf.Max(0f, Size(plan.Die) - Shrink * (age - plan.Die)) : Size(age);
                Place(one, PathAt(plan, age), dt);
            }
            one.transform.localScale = Vector3.one * scale;
            if (!dying) return;
            var view = ViewOf(one);
            // Without a plan, only the owner marks the tornado dying.
            if (plan == null && (view == null || !view.IsMine)) return;
            DyingOf(one) = true;
            if (one.tornadoSFX != null)
                one.tornadoSFX.SetBool("Die", true);
            // Only the owner destroys it, and Gone makes that happen once.
            if (scale < 0.01f && view != null && view.IsMine && Gone.Add(one.GetInstanceID()))
            {
                PhotonNetwork.Destroy(one.gameObject);
                Plugin.Log.LogInfo(Tag + " Tornado: gone.");
            }
        }

        /// <summary>
        /// Sets the flat position from the path and eases height toward the ground at FootPace; the
        /// first frame snaps to the probed height. Both the transform and the tornado's own
        /// position field are written.
        /// </summary>
        private static void Place(Tornado one, Vector3 flat, float dt)
        {
            var id = one.GetInstanceID();
            bool had = FootY.TryGetValue(id, out var last);
            if (!had) last = one.transform.position.y;
            var y = Probe(flat, last, out var ground) ? ground : last;
            if (had) y = Mathf.MoveTowards(last, y, FootPace * dt);
            FootY[id] = y;
            var at = new Vector3(flat.x, y, flat.z);
            one.transform.position = at;
            PosOf(one) = at;
        }

        // A smooth curve through the knots' midpoints.
        private static Vector3 PathAt(Plan plan, float age)
        {
            // Fewer than three knots means no curve yet, so it holds at the spawn.
            var points = Points(plan.Id);
            if (points.Count < 3) return plan.Spawn;
            // Segment i is a quadratic Bézier from mid(i-1, i) through knot i to mid(i, i+1),
            // timed between the midpoints of their R values; the last segment holds its end once
            // age passes it.
            for (int i = 1; i <= points.Count - 2; i++)
            {
                float start = (points[i - 1].R + points[i].R) * 0.5f;
                float end = (points[i].R + points[i + 1].R) * 0.5f;
                if (age >= end && i < points.Count - 2) continue;
                // Example: knots at R 10, 10 and 18 give a segment from 10 to 14, so age 12 gives
                // t = 0.5.
                float t = end > start ? Mathf.Clamp01((age - start) / (end - start)) : 1f;
                var a = Mid(points[i - 1], points[i]);
                var b = new Vector2(points[i].X, points[i].Z);
                var c = Mid(points[i], points[i + 1]);
                float u = 1f - t;
                var at = a * (u * u) + b * (2f * t * u) + c * (t * t);
                // The height here is only the spawn height; Place replaces it with the ground.
                return new Vector3(at.x, plan.Spawn.y, at.y);
            }
            return plan.Spawn;
        }

        private static Vector2 Mid(Point a, Point b)
        {
            return new Vector2((a.X + b.X) * 0.5f, (a.Z + b.Z) * 0.5f);
        }

        /// <summary>
        /// Returns true to release the target: above ThrowHeight over the tornado base, more than
        /// OrbitLeave from the orbit spot on the flat, or stuck.
        /// </summary>
        internal static bool LetGo(Tornado one, Character target, Vector3 orbitSpot)
        {
            if (target.Center.y - one.transform.position.y > ThrowHeight()) return true;
            var off = orbitSpot - target.Center;
            off.y = 0f;
            return off.magnitude > OrbitLeave || target.IsStuck();
        }

        /// <summary>
        /// Every client drops the target from the caught list and ignores it for IgnoreSeconds;
        /// only the client owning the target pushes its ragdoll and starts metering the flight.
        /// </summary>
        internal static void Throw(Tornado one, int targetView)
        {
            var view = PhotonView.Find(targetView);
            var target = view != null ? view.GetComponent<Character>() : null;
            if (target == null) return;
            CaughtOf(one)?.Remove(target);
            one.StartCoroutine(Ignore(one, target));
            if (!target.IsLocal) return;
            var away = target.Center - one.transform.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            // Example: with the default values each non-kinematic part gains 14 units/s outward
            // and 6 upward.
            var push = away * FlingOut + Vector3.up * FlingUp;
            foreach (var part in target.refs.ragdoll.partList)
                if (part != null && part.Rig != null && !part.Rig.isKinematic)
                    part.Rig.AddForce(push, ForceMode.VelocityChange);
            FinalAscentWeatherApi.Mark(Key, MarkSeconds);
            // An unfinished earlier flight is reported before the new one starts.
            if (_flightFrom >= 0f) FinalAscentWeatherApi.Deed("x.storm", 233, _flightMeters);
            _flightFrom = Time.time;
            _flightLast = target.Center;
            _flightMeters = 0f;
            Plugin.Detail(string.Format("{0} Tornado: thrown from {1:0} m.", Tag,
                (target.Center.y - one.transform.position.y) * CharacterStats.unitsToMeters));
        }

        // Measures the local player's flight after a throw.
        private static void Flight()
        {
            // Ends the flight once 0.5 s have passed and the player is grounded or climbing, or on
            // death, or after FlightMost seconds, then reports the meters travelled.
            if (_flightFrom < 0f) return;
            var me = Character.localCharacter;
            if (me == null || me.data == null) { _flightFrom = -1f; return; }
            var at = me.Center;
            _flightMeters += Vector3.Distance(at, _flightLast) * CharacterStats.unitsToMeters;
            _flightLast = at;
            if (Time.time > _flightFrom + 0.5f && (me.data.isGrounded || me.data.isClimbingAnything)
                || me.data.dead || Time.time > _flightFrom + FlightMost)
            {
                _flightFrom = -1f;
                FinalAscentWeatherApi.Deed("x.storm", 233, _flightMeters);
            }
        }

        /// <summary>
        /// Ignores the target for IgnoreSeconds, then removes it only if both still exist.
        /// </summary>
        private static System.Collections.IEnumerator Ignore(Tornado one, Character target)
        {
            var ignored = IgnoredOf(one);
            ignored?.Add(target);
            yield return new WaitForSeconds(IgnoreSeconds);
            if (one != null && target != null) ignored?.Remove(target);
        }

        // Characters behind ground, seen from the tornado, are ignored for
        // this frame.
        internal static void Shield(Tornado one)
        {
            Covered.Clear();
            var scale = one.transform.localScale.x;
            var ignored = IgnoredOf(one);
            var caught = CaughtOf(one);
            if (scale < 0.1f || ignored == null || caught == null) return;
            var me = Character.localCharacter;
            if (me != null && caught.Contains(me)) FinalAscentWeatherApi.Mark(Key, MarkSeconds);
            var from = one.transform.position;
            var reach = scale * one.range + 1f;
            var all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                var other = all[i];
                if (other == null || ignored.Contains(other) || caught.Contains(other)) continue;
                var at = other.Center;
                var rise = at.y - from.y;
                if (rise < -10f || rise > 50f || Flat(at - from) > reach) continue;
                if (Physics.Linecast(new Vector3(from.x, Mathf.Clamp(at.y, from.y + 1.5f, from.y + 50f), from.z), at,
                    Ground, QueryTriggerInteraction.Ignore))
                {
                    ignored.Add(other);
                    Covered.Add(other);
                }
            }
        }

        /// <summary>
        /// Removes only what Shield added, so entries from Throw's Ignore coroutine stay in the
        /// ignored list.
        /// </summary>
        internal static void Unshield(Tornado one)
        {
            if (Covered.Count == 0) return;
            var ignored = one != null ? IgnoredOf(one) : null;
            for (int i = 0; i < Covered.Count; i++) ignored?.Remove(Covered[i]);
            Covered.Clear();
        }
    }
}
