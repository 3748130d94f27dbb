/*
 * Runs one persistent object. On the host, it decides when an extreme volcano weather turns into a
 * rising sea and publishes that plan. Every client then reads the plan back, derives a surface
 * height from the shared clock and moves a flat grid mesh to that height. Update drives this in a
 * fixed order: scene check, the eruption's timed shake and sound, host freeze and plan writing,
 * showing or sinking the sea, the ice cover, the pools helper, then heat on the local climber;
 * FixedUpdate adds the upward push. The host trusts its own written strings until the room echoes
 * them or five seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The supervolcano's rising lava sea. Once a share of the weather's span
    // has been played, the host writes a plan to a Photon room key: when the
    // rise starts, how far it climbs fast from below the group, and where it
    // crawls up to under the stage's campfire. The height is never stored,
    // only computed from the clock, so every client shows the same surface.
    // While the frost ice is solid the host freezes the lava at its height
    // (its own room key) and lets it rise again once the ice is gone; a
    // frozen sea is covered with an ice sheet. Touching the lava heats, hurts
    // and pushes the own climber out.
    internal sealed class FinalAscentSupervolcano : MonoBehaviour
    {
        private const string Tag = "[FinalAscent] Supervolcano:";
        /// <summary>
        /// Name this weather goes by in the weather, fierceness and affliction calls; the room keys
        /// and the tally are separate strings.
        /// </summary>
        private const string Key = "volcano";
        private const string Tally = "x." + Key;
        internal const string PlanKey = "APXEVL";
        internal const string FreezeKey = "APXEQGVF";

        private const float StageGrace = 20f;  // host: seconds on a new stage before its plan is written anew
        /// <summary>
        /// Thickness of the ice sheet laid over a frozen sea.
        /// </summary>
        private const float IceDepth = 2f;
        /// <summary>
        /// Passed to the new sheet's Ghost call and as the first margin of Covers when lifting the
        /// own climber.
        /// </summary>
        private const float IceIn = 6f;
        /// <summary>
        /// Second margin of Covers in LiftOwn.
        /// </summary>
        private const float IceLiftBelow = 1f;

        private const float BelowGroup = 100f;     // the fast rise ends this far (m) under the group...
        private const float LowestReach = 150f;    // ...counted from its lowest climber, but never more than this under its centre
        private const float TailAfter = 0.35f;     // where the eruption's own explosion lands after the crash (s)
        internal const float RockGrowMost = 2f;
        private const float HitGrowMost = 1.5f;
        private const float StartShare = 0.3f;  // ...once 30% of the run has been played
        private const float StartDefault = 30f; // (s) when nothing knows the span
        private const float FastDepth = 120f;   // (m) the first rise, so the fire is seen coming
        private const float FastMeters = 4f;    // ...at 4 m/s, then settles to the crawl
        private const float KilnPace = 0.2628333f; // the crawl (u/s), scaled by PaceFactor
        private const float CampBelow = 6f;       // a finished peak is never flooded
        private const float NoCampRise = 400f;  // without a campfire the cap is this far (m) above the highest climber
        private const float SideHalf = 1200f;     // (m) to each side of the group's centre
        private const float AlongMargin = 800f;   // (m) beyond the climbers and the campfire, climb direction
        /// <summary>
        /// A sinking sea drops SinkMeters per second for SinkFor seconds, 36 m in all, and is then
        /// destroyed.
        /// </summary>
        private const float SinkMeters = 12f;
        private const float SinkFor = 3f;

        /// <summary>
        /// The banner and shake play only if the plan started less than this many seconds ago, so a
        /// client reading an older plan sees none.
        /// </summary>
        private const float BannerLate = 5f;
        private const float HeatHeight = 10f; // a body can burn just above the surface
        /// <summary>
        /// The heat check runs at most twice a second and adds up to Heat per check, scaled by
        /// closeness to the surface.
        /// </summary>
        private const float HeatEvery = 0.5f;
        private const float Heat = 0.03f;
        private const float HitInjury = 0.25f;  // injury and heat per hit,
        private const float HitHot = 0.25f;     // each climber once a second
        private const float HitPause = 1f;
        private const float HitCeiling = 1.9f;  // nobody is killed by an afternoon in the lava...
        private const float PushUp = 80f;       // ...but touching it pushes the body up
        private const float PushDrag = 0.8f;    //   and drags it
        private const int Cells = 16;             // mesh cells per side
        private const float UvTile = 12f;         // world units per texture tile
        /// <summary>
        /// Guests, and a host with no pending own plan, poll the room this often; between polls
        /// Read returns the cached plan.
        /// </summary>
        private const float ReadEvery = 0.25f;
        private const float EchoWait = 5f;        // own plan this long without reaching the room: retry it

        /// <summary>
        /// Single instance made by Install and kept across scene loads.
        /// </summary>
        private static FinalAscentSupervolcano _instance;
        /// <summary>
        /// Handle of the scene seen last; a change triggers Forget.
        /// </summary>
        private int _scene;

        /// <summary>
        /// Parsed form of _raw; a new plan is parsed only when the string changes.
        /// </summary>
        private Plan _plan;
        private string _raw;
        private string _wrote;   // host: own plan, kept until the room echoes it
        private float _wroteAt;
        /// <summary>
        /// Throttles room reads to ReadEvery.
        /// </summary>
        private float _readAt;
        /// <summary>
        /// Holds back plan writing for a second after Measure found nobody to measure.
        /// </summary>
        private float _retryAt;
        /// <summary>
        /// True once the room keys are cleared outside a run, so they are cleared only once per
        /// leaving.
        /// </summary>
        private bool _cleared = true;
        /// <summary>
        /// Shared-clock time the extreme weather switched on here, used as running time when the
        /// weather API gives none; NaN when not extreme.
        /// </summary>
        private double _xStart = double.NaN;

        private GameObject _lava;
        private Mesh _lavaMesh;
        /// <summary>
        /// The plan the current mesh was built for; its bounds decide whether Show must rebuild.
        /// </summary>
        private Plan _lavaFor;
        /// <summary>
        /// True while a plan for the current stage is shown; In, HeatOwn and Push act only then.
        /// </summary>
        private bool _live;
        /// <summary>
        /// Last shown surface height, which also places and raises the ice sheet.
        /// </summary>
        private float _surface;
        /// <summary>
        /// Start time of the sink, -1 when not sinking; _sinkY is the height it sinks from.
        /// </summary>
        private float _sinkFrom = -1f;
        private float _sinkY;

        private int _bannerSeq = -1;
        private int _bannerMark = -1;  // the same run, the next stage's banner anyway
        /// <summary>
        /// Seq and mark last logged, so the "lava sea at" line appears once per plan.
        /// </summary>
        private int _toldSeq = -1;
        private int _toldMark = -1;
        /// <summary>
        /// Host: the mark last seen and when it changed, for StageGrace.
        /// </summary>
        private int _markSeen = int.MinValue;
        private float _markAt;

        private Halt _halt;
        /// <summary>
        /// Last halt string parsed, so TakeHalt reparses only on change.
        /// </summary>
        private string _haltRaw;
        private string _haltOwn;   // host: own halt, kept until the room echoes it
        private float _haltOwnAt;
        /// <summary>
        /// True while the sea wears the ice look; HeatOwn and Push stand down then.
        /// </summary>
        private bool _iced;
        private FinalAscentFrostSheet _ice;

        private AudioSource _crash;
        private AudioSource _blast;
        private AudioSource _tail;
        /// <summary>
        /// Times at which the crash and its tail are due; -1 when none is pending.
        /// </summary>
        private float _crashAt = -1f;
        private float _tailAt = -1f;

        /// <summary>
        /// Next heat check time, next allowed hit time, and whether the push has been logged.
        /// </summary>
        private float _heatAt;
        private float _hitFree;
        private bool _toldPush;

        /// <summary>
        /// Lava material cached per scene; _ownLook marks one made here, destroyed on scene change;
        /// _lookLayer is the layer of the renderer it came from.
        /// </summary>
        private static Material _look;
        private static bool _ownLook;
        private static int _lookScene;
        private static int _lookLayer;

        private const string DiskLavaName = "M_Lava";
        private const string DiskLavaFile = "sharedassets4.assets";
        /// <summary>
        /// Entry key checked first for the lava material before scanning every entry of the file.
        /// </summary>
        private const long DiskLavaKnown = 93L;
        private static int _diskState;   // 0 not asked, 1 reading, 2 read, 3 built, -1 failed
        /// <summary>
        /// Material data handed from the worker to the main thread, then dropped; _diskLava is the
        /// material built from it, kept for the session.
        /// </summary>
        private static FinalAscentShroomTreeData.MatData _diskData;
        private static Material _diskLava;

        /// <summary>
        /// The three arguments of each AddPerlinShake call in Crash.
        /// </summary>
        private static readonly Vector3 CrashJolt = new Vector3(9f, 0.5f, 22f);
        private static readonly Vector3 CrashRoll = new Vector3(5f, 4.5f, 12f);
        /// <summary>
        /// Colour of the last-resort unlit material.
        /// </summary>
        private static readonly Color Molten = new Color(1f, 0.32f, 0.06f, 1f);

        /// <summary>
        /// Crawl multiplier by fierceness; 1.5 makes the crawl 0.2628333 × 1.5 ≈ 0.394 units per
        /// second.
        /// </summary>
        private static float PaceFactor { get { return FinalAscentFierce.Pick(Key, 1.25f, 1.5f, 1.75f, 1.75f); } }

        /// <summary>
        /// Converts meters to world units by dividing by unitsToMeters; the meter constants pass
        /// through here, while HeatHeight and the push values are used as they stand.
        /// </summary>
        private static float Units(float meters) { return meters / CharacterStats.unitsToMeters; }

        /// <summary>
        /// Plan start times and heights are all measured on this clock, so every client derives the
        /// same surface.
        /// </summary>
        private static double Now { get { return FinalAscentWeatherCycle.Now(); } }

        /// <summary>
        /// Offline play counts as host, so the plan logic also runs alone.
        /// </summary>
        private static bool Host { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }

        /// <summary>
        /// Creates the single persistent object; repeated calls do nothing.
        /// </summary>
        internal static void Install()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("FA_Supervolcano");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentSupervolcano>();
            _instance._scene = SceneManager.GetActiveScene().handle;
        }

        /// <summary>
        /// Only switching on does anything. An extreme run records its start on the shared clock,
        /// and if the weather has run for at most 8 seconds the crash is queued for the next
        /// Update; a client arriving later gets no crash.
        /// </summary>
        internal static void Switched(bool on)
        {
            if (_instance == null) return;
            if (on)
            {
                bool extreme = FinalAscentWeather.RunsExtreme(Key);
                _instance._xStart = extreme ? Now : double.NaN;
                if (extreme && FinalAscentWeatherApi.RunningFor(Key) <= 8d) _instance._crashAt = Time.time;
            }
        }

        /// <summary>
        /// Scale for a rock from its seed, only under extreme weather. The hash gives t between 0
        /// and 1, and squaring makes large rocks rare: t = 0.5 gives 1 + 1 × 0.25 = 1.25; t = 1
        /// gives RockGrowMost, 2.
        /// </summary>
        internal static float Grow(int seed)
        {
            if (!FinalAscentWeather.RunsExtreme(Key)) return 1f;
            uint h = (uint)seed * 2654435761u;
            float t = ((h ^ (h >> 15)) & 0xFFFF) / 65535f;
            return 1f + (RockGrowMost - 1f) * t * t;
        }

        /// <summary>
        /// Sizes up to 8 keep scale 1; from 8 to 16 it rises linearly to HitGrowMost and stays
        /// there. Size 12 gives InverseLerp 0.5 and a scale of 1.25.
        /// </summary>
        internal static float HitScale(float size)
        {
            float from = 8f;
            if (size <= from) return 1f;
            return Mathf.Lerp(1f, HitGrowMost, Mathf.InverseLerp(from, from * 2f, size));
        }

        /// <summary>
        /// Clears the pending time first so it fires once, shakes the camera even when sound is
        /// muted, then plays the impact and the near clip; the tail is scheduled only if the near
        /// clip exists.
        /// </summary>
        private void Crash()
        {
            _crashAt = -1f;
            GamefeelHandler g = GamefeelHandler.instance;
            if (g != null)
            {
                // The throat going up, then the crater flexing behind it.
                g.AddPerlinShake(CrashJolt.x, CrashJolt.y, CrashJolt.z);
                g.AddPerlinShake(CrashRoll.x, CrashRoll.y, CrashRoll.z);
            }
            if (FinalAscentWeatherApi.Muted(Key) || !Voice()) return;
            // The impact, the near blast, then the blast's own tail.
            AudioClip crush = FinalAscentVolcanoSynth.NearClip();
            AudioClip impact = FinalAscentVolcanoSynth.ImpactClip(0);
            if (impact != null) _crash.PlayOneShot(impact, 1.6f);
            if (crush != null) { _blast.PlayOneShot(crush, 1.6f); _tailAt = Time.time + TailAfter; }
            Plugin.Log.LogInfo("[FinalAscent] Supervolcano: eruption crash.");
        }

        /// <summary>
        /// Plays the near clip again, quieter, on its own source; muting at that moment cancels it.
        /// </summary>
        private void Tail()
        {
            _tailAt = -1f;
            AudioClip blast = FinalAscentVolcanoSynth.NearClip();
            if (blast != null && !FinalAscentWeatherApi.Muted(Key) && Voice()) _tail.PlayOneShot(blast, 1.3f);
        }

        // The eruption's own players, made on first use on the mod's own
        // mixer bus.
        private bool Voice()
        {
            // Builds the three sources once; later calls find them and return at once.
            if (_crash != null && _blast != null && _tail != null) return true;
            _crash = Plain("FA_SupervolcanoHit", 0.45f);
            _blast = Plain("FA_SupervolcanoBlast", 0.85f);
            _tail = Plain("FA_SupervolcanoTail", 0.6f);
            return true;
        }

        /// <summary>
        /// Each source is a child of this persistent object, so it survives scene loads with it;
        /// the pitches below 1 lower the synthesized clips.
        /// </summary>
        private AudioSource Plain(string name, float pitch)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.dopplerLevel = 0f;
            // Flat: heard alike wherever the listener is.
            s.spatialBlend = 0f;
            s.pitch = pitch;
            s.outputAudioMixerGroup = FinalAscentLarder.Bus();
            return s;
        }

        // The segment and the chain stage, in one number.
        private static int Mark()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null) return -1;
            FinalAscentStage stage = FinalAscent.Active ? FinalAscentSegments.CurrentStage : null;
            // Segment times 1000 plus the chain index: segment 2 at chain stage 3 gives 2003.
            // Outside the mod's stages the chain part is 0; without a map the mark is -1.
            return (int)map.GetCurrentSegment() * 1000 + (stage != null ? stage.ChainIndex : 0);
        }

        /// <summary>
        /// True only while the mod's chain build is active and the current stage's chain entry is
        /// flat; an ordinal out of range counts as not flat. The host writes no plan on such a
        /// stage.
        /// </summary>
        internal static bool FlatHere()
        {
            if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild) return false;
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            int ordinal = stage != null ? stage.Ordinal : -1;
            List<ChainInstance> chain = FinalAscentChain.Instances;
            return ordinal >= 0 && ordinal < chain.Count && chain[ordinal].Flat;
        }

        /// <summary>
        /// Finds the campfire of the current stage, or of the current map segment when the mod's
        /// stages are inactive; any exception counts as no campfire. A Campfire component's
        /// position, inactive children included, is preferred over the root's.
        /// </summary>
        private static bool Camp(out Vector3 at)
        {
            at = Vector3.zero;
            GameObject root = null;
            try
            {
                if (FinalAscent.Active) root = FinalAscentSegments.CurrentStage?.Campfire;
                else if (Singleton<MapHandler>.Instance != null) root = MapHandler.GetCampfireRoot((int)Singleton<MapHandler>.Instance.GetCurrentSegment());
            }
            catch (Exception) { root = null; }
            if (root == null) return false;
            Campfire fire = root.GetComponentInChildren<Campfire>(true);
            at = fire != null ? fire.transform.position : root.transform.position;
            return true;
        }

        private void Update()
        {
            int scene = SceneManager.GetActiveScene().handle;
            // A scene change drops the mesh, plans, halts and pools, since none belong to the new
            // scene.
            if (scene != _scene) { _scene = scene; Forget(); }
            if (_crashAt >= 0f && Time.time >= _crashAt) Crash();
            if (_tailAt >= 0f && Time.time >= _tailAt) Tail();

            bool run = FinalAscentPlace.InRun();
            // HostFreeze runs only in a run; HostTick runs outside one as well, so it can clear
            // the room keys.
            if (Host)
            {
                if (run) HostFreeze();
                HostTick(run);
            }
            else
            {
                // A client that is not host drops any pending own strings, so it reads the room
                // instead.
                _wrote = null;
                _haltOwn = null;
            }

            Plan plan = run ? Read() : null;
            // The sea shows only for a plan made on the current stage; a plan from another stage,
            // or none, makes it sink.
            if (plan != null && plan.Mark == Mark()) Show(plan, HeightOf(plan));
            else Sink();
            Ice();
            FinalAscentSupervolcanoPools.Tick(run);
            HeatOwn();
        }

        /// <summary>
        /// The frozen height wins while a halt matches the plan's seq and mark; otherwise the
        /// height follows from the plan and the clock.
        /// </summary>
        private float HeightOf(Plan plan)
        {
            Halt halt = ReadHalt();
            if (!Holds(halt, plan)) return plan.Height(Now);
            return halt.H;
        }

        /// <summary>
        /// A halt applies only to the plan with the same seq and mark; null on either side means no
        /// hold.
        /// </summary>
        private static bool Holds(Halt halt, Plan plan)
        {
            return halt != null && plan != null && halt.Seq == plan.Seq && halt.Mark == plan.Mark;
        }

        /// <summary>
        /// The push runs in the physics step since it adds forces to the ragdoll.
        /// </summary>
        private void FixedUpdate() { Push(); }

        /// <summary>
        /// Resets to the state of a fresh object, apart from the static look cache, which Look
        /// renews by scene handle.
        /// </summary>
        private void Forget()
        {
            if (_lavaMesh != null) Destroy(_lavaMesh);
            if (_lava != null) Destroy(_lava);
            _lava = null;
            _lavaMesh = null;
            _lavaFor = null;
            _live = false;
            _sinkFrom = -1f;
            _plan = null;
            _raw = null;
            _wrote = null;
            _halt = null;
            _haltRaw = null;
            _haltOwn = null;
            _ice = null;
            _iced = false;
            _markSeen = int.MinValue;
            _bannerSeq = -1;
            _bannerMark = -1;
            _toldSeq = -1;
            _toldMark = -1;
            FinalAscentSupervolcanoPools.Drop();
        }

        /// <summary>
        /// Outside a run, removes both room keys once. In a run, writes a new plan only when the
        /// weather is extreme, no retry delay is pending, the room lacks a plan for this seq and
        /// stage, the stage is not flat, the ice is not solid, and enough of the weather has run.
        /// </summary>
        private void HostTick(bool run)
        {
            if (!run)
            {
                _wrote = null;
                _haltOwn = null;
                if (!_cleared && PhotonNetwork.InRoom)
                {
                    ExitGames.Client.Photon.Hashtable p = PhotonNetwork.CurrentRoom?.CustomProperties;
                    if (p != null && (p.ContainsKey(PlanKey) || p.ContainsKey(FreezeKey)))
                    {
                        ExitGames.Client.Photon.Hashtable clear = new ExitGames.Client.Photon.Hashtable();
                        // A null value in the update removes the key from the room's properties.
                        clear.Add(PlanKey, null);
                        clear.Add(FreezeKey, null);
                        PhotonNetwork.CurrentRoom.SetCustomProperties(clear, null, null);
                    }
                }
                _cleared = true;
                return;
            }
            _cleared = false;

            int mark = Mark();
            // Remembers when the stage changed, so the previous stage's plan is kept for
            // StageGrace seconds before a new one is measured.
            if (mark != _markSeen) { _markSeen = mark; _markAt = Time.time; }
            if (!FinalAscentWeather.RunsExtreme(Key) || Time.time < _retryAt) return;

            int seq = FinalAscentWeatherApi.SeqOf(Key);
            Plan had = Read();
            // A plan for this seq counts while it is for this stage or the stage change is younger
            // than StageGrace; meanwhile Update sinks the old sea because its mark differs.
            if (had != null && had.Seq == seq && (had.Mark == mark || Time.time - _markAt < StageGrace)) return;
            if (FlatHere() || FinalAscentShockFrostIce.Solid) return;

            double running = FinalAscentWeatherApi.RunningFor(Key);
            // A negative running time from the weather API falls back to the time since Switched
            // saw the extreme start.
            if (running < 0d && !double.IsNaN(_xStart)) running = FinalAscentWeatherCycle.Elapsed(_xStart);
            float span = FinalAscentWeatherApi.SpanOf(Key);
            // A span of 600 s lets the sea start after 180 s; with no span known the threshold is
            // 30 s.
            if (running < (span > 0f ? span * StartShare : StartDefault)) return;

            Plan plan = Measure(seq, had);
            // Nobody to measure: try again in a second, not every frame.
            if (plan == null) { _retryAt = Time.time + 1f; return; }

            // The host uses its own string at once through Read, before the room echoes it.
            _wrote = plan.Write();
            _wroteAt = Time.time;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                ExitGames.Client.Photon.Hashtable p = new ExitGames.Client.Photon.Hashtable();
                p.Add(PlanKey, _wrote);
                PhotonNetwork.CurrentRoom.SetCustomProperties(p, null, null);
            }
            float m = CharacterStats.unitsToMeters;
            Plugin.Log.LogInfo(string.Format("{0} lava rises (seq {1}, stage {2}): from {3:0.0} fast to {4:0.0} ", Tag, seq, plan.Mark, plan.Y0, plan.Y1) +
                string.Format("({0:0.#} m/s), then {1:0.##} m/s up to {2:0.0}; ", plan.Fast * m, plan.Slow * m, plan.Y2) +
                string.Format("x {0:0}..{1:0}, z {2:0}..{3:0}.", plan.MinX, plan.MaxX, plan.MinZ, plan.MaxZ));
        }

        /// <summary>
        /// Builds a plan from living climbers that are neither bots nor zombies: their lowest and
        /// highest centre, mean position and z range, widened by the campfire. Returns null when
        /// none count.
        /// </summary>
        private static Plan Measure(int seq, Plan had)
        {
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            Vector3 sum = Vector3.zero;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            int count = 0;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data == null || c.data.dead || c.isBot || c.isZombie) continue;
                Vector3 at = c.Center;
                lowest = Mathf.Min(lowest, at.y);
                highest = Mathf.Max(highest, at.y);
                minZ = Mathf.Min(minZ, at.z);
                maxZ = Mathf.Max(maxZ, at.z);
                sum += at;
                count++;
            }
            if (count == 0) return null;

            Vector3 centre = sum / count;
            int mark = Mark();
            // The fast rise ends BelowGroup under the lowest climber, but a straggler more than
            // LowestReach under the centre is not followed; the reference is then the centre minus
            // LowestReach.
            float y1 = Mathf.Max(lowest, centre.y - Units(LowestReach)) - Units(BelowGroup);
            // Without a campfire the cap sits NoCampRise over the highest climber; with one it
            // sits CampBelow under the fire.
            float y2 = highest + Units(NoCampRise);
            Vector3 camp;
            if (Camp(out camp))
            {
                y2 = camp.y - Units(CampBelow);
                minZ = Mathf.Min(minZ, camp.z);
                maxZ = Mathf.Max(maxZ, camp.z);
            }
            // The fast rise never ends above the cap.
            y1 = Mathf.Min(y1, y2);
            // Starts FastDepth below its end, so the fast part takes at most FastDepth /
            // FastMeters = 30 seconds.
            float y0 = y1 - Units(FastDepth);
            // A rewritten plan on the same stage starts at the current height, with Y1 and Y2
            // raised to keep Y0 ≤ Y1 ≤ Y2, so the sea never drops.
            if (had != null && had.Mark == mark)
            {
                float now = had.Height(Now);
                y0 = Mathf.Max(y0, now);
                y1 = Mathf.Max(y1, y0);
                y2 = Mathf.Max(y2, y1);
            }
            // The x range is centred on the group; the z range spans climbers and campfire plus
            // AlongMargin at each end.
            return new Plan
            {
                Seq = seq, Mark = mark, Start = Now, Y0 = y0, Y1 = y1, Y2 = y2,
                Fast = Units(FastMeters), Slow = KilnPace * PaceFactor,
                MinX = centre.x - Units(SideHalf), MaxX = centre.x + Units(SideHalf),
                MinZ = minZ - Units(AlongMargin), MaxZ = maxZ + Units(AlongMargin)
            };
        }

        /// <summary>
        /// The host trusts its own string until EchoWait has passed; then, if the room holds
        /// something else, the own string is dropped so the room rules and HostTick may write
        /// again. Otherwise the room is polled every ReadEvery seconds, which also refreshes the
        /// halt.
        /// </summary>
        private Plan Read()
        {
            if (Host && _wrote != null && Time.time - _wroteAt > EchoWait && PhotonNetwork.InRoom &&
                PhotonNetwork.CurrentRoom?.CustomProperties != null)
            {
                object pv; PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PlanKey, out pv);
                string echoed = pv as string;
                if (echoed == null || echoed != _wrote) _wrote = null;
            }
            if (Host && _wrote != null)
            {
                // A reference comparison: each write makes a new string object, so each write is
                // parsed once.
                if (!ReferenceEquals(_wrote, _raw)) { _raw = _wrote; _plan = Plan.Parse(_wrote); }
                return _plan;
            }
            if (Time.time < _readAt) return _plan;
            _readAt = Time.time + ReadEvery;
            ExitGames.Client.Photon.Hashtable p = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            object v;
            string raw = p != null && p.TryGetValue(PlanKey, out v) ? v as string : null;
            // Parses only when the room's string changes; a missing or malformed value gives a
            // null plan.
            if (raw != _raw) { _raw = raw; _plan = Plan.Parse(raw); }
            object hv;
            TakeHalt(p != null && p.TryGetValue(FreezeKey, out hv) ? hv as string : null);
            return _plan;
        }

        // Host: while the frost ice is solid the lava halts at its height;
        // once it is gone a new plan rises again from there.
        private void HostFreeze()
        {
            Plan plan = Read();
            Halt halt = ReadHalt();
            bool solid = FinalAscentShockFrostIce.Solid;
            // Freezes once per plan: a matching halt stops further writes while the ice lasts.
            if (solid && plan != null && plan.Mark == Mark() && !Holds(halt, plan))
            {
                Halt h = new Halt { Seq = plan.Seq, Mark = plan.Mark, H = plan.Height(Now) };
                WriteHalt(null, h);
                Plugin.Log.LogInfo(string.Format("{0} lava frozen at {1:0.0} (seq {2}).", Tag, h.H, plan.Seq));
                return;
            }
            if (!solid && halt != null)
            {
                // A halt left from another plan is simply removed.
                if (!Holds(halt, plan)) { WriteHalt(null, null); return; }
                // Restarts the clock from the frozen height with the old targets; above Y1, Height
                // skips the fast part and crawls from there. Same seq, mark and bounds mean no
                // mesh rebuild and no second banner.
                Plan thawed = new Plan
                {
                    Seq = plan.Seq, Mark = plan.Mark, Start = Now, Y0 = halt.H, Y1 = plan.Y1, Y2 = plan.Y2,
                    Fast = plan.Fast, Slow = plan.Slow, MinX = plan.MinX, MaxX = plan.MaxX, MinZ = plan.MinZ, MaxZ = plan.MaxZ
                };
                WriteHalt(thawed, null);
                Plugin.Log.LogInfo(string.Format("{0} lava thawed - rises again from {1:0.0} (seq {2}).", Tag, halt.H, plan.Seq));
            }
        }

        /// <summary>
        /// Sends an optional plan and the halt in one room update. A null halt is kept locally as
        /// the empty string, which Halt.Parse reads as no halt and which ReadHalt's echo check
        /// matches against a missing key.
        /// </summary>
        private void WriteHalt(Plan plan, Halt halt)
        {
            ExitGames.Client.Photon.Hashtable p = new ExitGames.Client.Photon.Hashtable();
            if (plan != null)
            {
                _wrote = plan.Write();
                _wroteAt = Time.time;
                p[PlanKey] = _wrote;
            }
            _haltOwn = halt != null ? halt.Write() : "";
            _haltOwnAt = Time.time;
            p[FreezeKey] = halt != null ? _haltOwn : null;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.SetCustomProperties(p, null, null);
        }

        // The halt in effect: the host's own until the room echoes it, else
        // the room's; a guest takes it in Read().
        private Halt ReadHalt()
        {
            if (Host)
            {
                if (_haltOwn != null && Time.time - _haltOwnAt > EchoWait && PhotonNetwork.InRoom &&
                    (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null) != null)
                {
                    object hv; PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(FreezeKey, out hv);
                    // After EchoWait, a room value differing from the own string drops the own
                    // string so the room decides; a missing key reads as empty.
                    if ((hv as string ?? "") != _haltOwn) _haltOwn = null;
                }
                if (_haltOwn != null) TakeHalt(_haltOwn);
                else { ExitGames.Client.Photon.Hashtable p = PhotonNetwork.InRoom ? (PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null) : null; object hv; TakeHalt(p != null && p.TryGetValue(FreezeKey, out hv) ? hv as string : null); }
            }
            return _halt;
        }

        /// <summary>
        /// Reparses only on a changed string; null or empty gives no halt.
        /// </summary>
        private void TakeHalt(string raw)
        {
            if (raw == _haltRaw) return;
            _haltRaw = raw; _halt = Halt.Parse(raw);
        }

        // A frozen sea wears the ice look and carries an ice sheet.
        private void Ice()
        {
            // Frozen only while the ice is solid and a live sea with a known plan exists; a
            // sinking sea is never iced.
            bool frozen = FinalAscentShockFrostIce.Solid && _live && _lava != null && _lavaFor != null;
            MeshRenderer mr = _lava != null ? _lava.GetComponent<MeshRenderer>() : null;
            if (!frozen)
            {
                // Thawing happens once: the lava look is restored, hidden if none was found, and
                // the sheet is removed.
                if (!_iced) return;
                _iced = false;
                if (mr != null)
                {
                    int layer;
                    Material look = Look(out layer);
                    mr.sharedMaterial = look;
                    mr.enabled = look != null;
                }
                if (_ice != null) Destroy(_ice.gameObject);
                _ice = null;
                Plugin.Log.LogInfo("[FinalAscent] Supervolcano: lava sea molten again.");
                return;
            }

            Material iceLook = FinalAscentShockFrostLava.LavaIceLook;
            // Without an ice look the sea keeps its lava look but still gets the sheet.
            if (mr != null && iceLook != null && mr.sharedMaterial != iceLook)
            {
                mr.sharedMaterial = iceLook;
                mr.enabled = true;
            }
            if (_ice == null)
            {
                Plan plan = _lavaFor;
                // The sheet covers the plan's full rectangle at the surface height.
                Vector3 centre = new Vector3((plan.MinX + plan.MaxX) * 0.5f, _surface, (plan.MinZ + plan.MaxZ) * 0.5f);
                _ice = FinalAscentFrostSheet.Make("FA_SupervolcanoIce", true, centre, new Vector2(plan.MaxX - plan.MinX, plan.MaxZ - plan.MinZ), IceDepth, null, null, 0);
                _ice.Ghost(IceIn, float.NegativeInfinity);
                LiftOwn(_ice);
            }
            else if (Mathf.Abs(_ice.Top - _surface) > 0.001f)
            {
                // The sheet follows the surface when it moves by more than a thousandth.
                _ice.Raise(_surface);
            }
            if (!_iced)
            {
                _iced = true;
                Plugin.Log.LogInfo(string.Format("{0} lava sea frozen at {1:0.0}{2}.", Tag, _surface, iceLook == null ? " (no ice look)" : ""));
            }
        }

        /// <summary>
        /// Lifts the local climber onto a new sheet when it covers their centre and their feet are
        /// more than 0.05 below its top, so they stand on it rather than inside it.
        /// </summary>
        private static void LiftOwn(FinalAscentFrostSheet sheet)
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead) return;
            if (sheet.Covers(me.Center, IceIn, IceLiftBelow) && FinalAscentFrostSheet.Feet(me) < sheet.Top - 0.05f)
                FinalAscentFrostSheet.Lift(me, sheet.Top, "supervolcano lava");
        }

        /// <summary>
        /// Returns the cached material and its layer, searching again after a scene change or when
        /// the cached one is gone; a material made here is destroyed first.
        /// </summary>
        internal static Material Look(out int layer)
        {
            int scene = SceneManager.GetActiveScene().handle;
            if (_lookScene != scene || _look == null)
            {
                if (_ownLook && _look != null) Destroy(_look);
                _look = null;
                _ownLook = false;
                _lookLayer = 0;
                _lookScene = scene;
                Seek();
            }
            layer = _lookLayer;
            return _look;
        }

        // The lava look: the game's rising lava, a scene material with the
        // Lava shader, the material read from disk, the larder, or a plain colour.
        private static void Seek()
        {
            string from = "";
            // The first Lava-type rising field with a material, in instance-ID order, wins, and
            // its layer is copied to the sea.
            foreach (LavaRising rising in FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                if (rising == null || rising.risingFieldType != LavaRising.RisingFieldType.Lava || rising.lava == null) continue;
                MeshRenderer mr = rising.lava.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null && mr.sharedMaterial != null)
                {
                    _look = mr.sharedMaterial;
                    _lookLayer = mr.gameObject.layer;
                    from = "Kiln rising lava";
                    break;
                }
            }
            if (_look == null)
            {
                foreach (Material m in FinalAscentSceneScan.Materials(6.5f))
                {
                    if (m == null || m.shader == null || m.shader.name != "Lava") continue;
                    // The first Lava-shader material is taken, replaced by any whose name starts
                    // with M_Lava; the scan stops at an exact M_Lava.
                    if (_look == null || m.name.StartsWith(DiskLavaName, StringComparison.OrdinalIgnoreCase))
                    {
                        _look = m;
                        from = "scene";
                    }
                    if (m.name.Equals(DiskLavaName, StringComparison.OrdinalIgnoreCase)) break;
                }
            }
            if (_look == null)
            {
                _look = DiskLava();
                from = "M_Lava from disk";
            }
            if (_look == null)
            {
                _look = FinalAscentLarder.ByShader("Lava");
                from = "larder";
            }
            if (_look == null)
            {
                // If even this shader is missing the look stays null and the renderer is disabled.
                Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
                if (unlit != null)
                {
                    _look = new Material(unlit) { name = "FA_SupervolcanoLava", color = Molten };
                    if (_look.HasProperty("_BaseColor")) _look.SetColor("_BaseColor", Molten);
                    _ownLook = true;
                    from = "plain colour";
                }
            }
            Plugin.Log.LogInfo(_look != null
                ? "[FinalAscent] Supervolcano: lava look '" + _look.name + "' (shader " + (_look.shader != null ? _look.shader.name : "?") + ", " + from + ")."
                : "[FinalAscent] Supervolcano: no lava look found - the lava stays invisible.");
        }

        // Reads the lava material from the game's files on a worker thread.
        internal static void Prepare()
        {
            // Runs once: any state other than 0 means already started, done or failed.
            if (_diskState != 0) return;
            FinalAscentDiskFile.Root = Application.dataPath;
            _diskState = 1;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    FinalAscentShroomTreeData.MatData data;
                    // One retry after half a second; a second failure ends in state -1.
                    try { data = ReadLava(); }
                    catch (Exception)
                    {
                        Thread.Sleep(500);
                        data = ReadLava();
                    }
                    _diskData = data;
                    // The state is set after _diskData; a null result counts as failure.
                    Interlocked.Exchange(ref _diskState, data != null ? 2 : -1);
                }
                catch (Exception)
                {
                    Interlocked.Exchange(ref _diskState, -1);
                }
                finally
                {
                    // The file cache is released whether reading worked or not.
                    FinalAscentDiskFile.Forget();
                }
            });
        }

        /// <summary>
        /// Tries the known entry first, checked by class id 21 and name, then scans every entry for
        /// a class-21 object named M_Lava; null if none.
        /// </summary>
        private static FinalAscentShroomTreeData.MatData ReadLava()
        {
            FinalAscentDiskFile file = FinalAscentDiskFile.Get(DiskLavaFile);
            FinalAscentDiskFile.Entry known;
            if (file.Objects.TryGetValue(DiskLavaKnown, out known) && known.ClassId == 21 &&
                FinalAscentDiskData.S(file.ReadHead(DiskLavaKnown, "m_Name"), "m_Name") == DiskLavaName)
                return FinalAscentShroomTreeData.Material(file, DiskLavaKnown);
            foreach (KeyValuePair<long, FinalAscentDiskFile.Entry> e in file.Objects)
            {
                if (e.Value.ClassId == 21 && FinalAscentDiskData.S(file.ReadHead(e.Key, "m_Name"), "m_Name") == DiskLavaName)
                    return FinalAscentShroomTreeData.Material(file, e.Key);
            }
            return null;
        }

        /// <summary>
        /// Starts the read if needed; while the worker is busy it returns null, so that scene falls
        /// back to later sources. Once data is there, the material is built here on the main
        /// thread, the data dropped and the state set to 3 or -1.
        /// </summary>
        private static Material DiskLava()
        {
            if (_diskState == 0) Prepare();
            if (_diskState == 2)
            {
                try { _diskLava = FinalAscentShroomTrees.FromDisk(_diskData); }
                catch (Exception e)
                {
                    _diskLava = null;
                    Plugin.Log.LogWarning("[FinalAscent] Supervolcano: 'M_Lava' from disk not buildable (" + e.GetType().Name + ": " + e.Message + ").");
                }
                _diskData = null;
                _diskState = _diskLava != null ? 3 : -1;
                // Flagged so unloading unused assets keeps the material for later scenes.
                if (_diskLava != null) _diskLava.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            if (_diskState == -1)
                Plugin.Log.LogWarning("[FinalAscent] Supervolcano: 'M_Lava' not readable from disk - lava from the larder or in plain colour on this map.");
            return _diskLava;
        }

        /// <summary>
        /// Rebuilds only for a plan with a different seq, mark or bounds; a new Plan object with
        /// equal values, reparsed or made at thaw, reuses the mesh. Then places the sea at y and
        /// cancels any sink.
        /// </summary>
        private void Show(Plan plan, float y)
        {
            if (_lava == null || (_lavaFor != plan && !Same(_lavaFor, plan))) Build(plan);
            _lavaFor = plan;
            _sinkFrom = -1f;
            _live = true;
            _surface = y;
            if (_lava != null)
            {
                Vector3 p = _lava.transform.position;
                _lava.transform.position = new Vector3(p.x, y, p.z);
                if (!_lava.activeSelf) _lava.SetActive(true);
            }
            if (plan.Seq != _toldSeq || plan.Mark != _toldMark)
            {
                _toldSeq = plan.Seq;
                _toldMark = plan.Mark;
                Plugin.Log.LogInfo(string.Format("{0} lava sea at {1:0.0} (seq {2}, stage {3}, cap {4:0.0}).", Tag, y, plan.Seq, plan.Mark, plan.Y2));
            }
            if (plan.Seq != _bannerSeq || plan.Mark != _bannerMark)
            {
                _bannerSeq = plan.Seq;
                _bannerMark = plan.Mark;
                // The banner is for a fresh rise only; a plan older than BannerLate, as a late
                // joiner sees it, is marked announced without showing it.
                if (FinalAscentWeatherCycle.Gap(plan.Start, Now) < BannerLate)
                {
                    GUIManager gui = GUIManager.instance;
                    if (gui != null && gui.lavaRises != null) gui.TheLavaRises();
                    GamefeelHandler.instance?.AddPerlinShake(5f, 3f, 15f);
                }
            }
        }

        /// <summary>
        /// Exact float comparison holds because plans travel with round-trip formatting, so parsed
        /// bounds equal the written ones.
        /// </summary>
        private static bool Same(Plan a, Plan b)
        {
            return a != null && b != null && a.Seq == b.Seq && a.Mark == b.Mark &&
                a.MinX == b.MinX && a.MaxX == b.MaxX && a.MinZ == b.MinZ && a.MaxZ == b.MaxZ;
        }

        /// <summary>
        /// Lowers the sea steadily from where it stood; after SinkFor seconds the object and mesh
        /// are destroyed, and the next Show builds afresh.
        /// </summary>
        private void Sink()
        {
            if (_live)
            {
                _live = false;
                Plugin.Log.LogInfo("[FinalAscent] Supervolcano: stage over or run ended - the lava sinks.");
            }
            if (_lava == null) return;
            if (_sinkFrom < 0f)
            {
                _sinkFrom = Time.time;
                _sinkY = _lava.transform.position.y;
            }
            float t = Time.time - _sinkFrom;
            if (t >= SinkFor)
            {
                Destroy(_lava);
                if (_lavaMesh != null) Destroy(_lavaMesh);
                _lava = null;
                _lavaMesh = null;
                _lavaFor = null;
                return;
            }
            Vector3 p = _lava.transform.position;
            _lava.transform.position = new Vector3(p.x, _sinkY - Units(SinkMeters) * t, p.z);
        }

        /// <summary>
        /// A flat grid of Cells × Cells squares centred on the plan's rectangle, at local height 0,
        /// so the object's y is the surface.
        /// </summary>
        private void Build(Plan plan)
        {
            if (_lavaMesh != null) Destroy(_lavaMesh);
            if (_lava != null) Destroy(_lava);
            int layer;
            Material look = Look(out layer);
            float cx = (plan.MinX + plan.MaxX) * 0.5f;
            float cz = (plan.MinZ + plan.MaxZ) * 0.5f;
            float hx = (plan.MaxX - plan.MinX) * 0.5f;
            float hz = (plan.MaxZ - plan.MinZ) * 0.5f;
            int side = Cells + 1;
            Vector3[] verts = new Vector3[side * side];
            Vector2[] uvs = new Vector2[verts.Length];
            Vector3[] normals = new Vector3[verts.Length];
            Vector4[] tangents = new Vector4[verts.Length];
            for (int row = 0; row < side; row++)
            {
                for (int col = 0; col < side; col++)
                {
                    int i = row * side + col;
                    // Vertices run from -half to +half; with Cells = 16 each cell spans 1/16 of
                    // the width.
                    float x = -hx + 2f * hx * col / Cells;
                    float z = -hz + 2f * hz * row / Cells;
                    verts[i] = new Vector3(x, 0f, z);
                    // UVs come from world x and z, so the texture stays put when a rebuild shifts
                    // the bounds; one tile per UvTile units.
                    uvs[i] = new Vector2((cx + x) / UvTile, (cz + z) / UvTile);
                    normals[i] = Vector3.up;
                    tangents[i] = new Vector4(1f, 0f, 0f, 1f);
                }
            }
            int[] tris = new int[Cells * Cells * 6];
            int t = 0;
            for (int row = 0; row < Cells; row++)
            {
                for (int col = 0; col < Cells; col++)
                {
                    int i = row * side + col;
                    // Two triangles per cell, wound clockwise seen from above, so the face points
                    // up.
                    tris[t++] = i;
                    tris[t++] = i + side;
                    tris[t++] = i + side + 1;
                    tris[t++] = i;
                    tris[t++] = i + side + 1;
                    tris[t++] = i + 1;
                }
            }
            _lavaMesh = new Mesh { name = "FA_SupervolcanoLava" };
            _lavaMesh.vertices = verts;
            _lavaMesh.uv = uvs;
            _lavaMesh.normals = normals;
            _lavaMesh.tangents = tangents;
            _lavaMesh.triangles = tris;
            _lavaMesh.RecalculateBounds();

            _lava = new GameObject("FA_SupervolcanoLava") { layer = layer };
            // Starts at the plan's lowest height; Show moves it to the current surface right
            // after.
            _lava.transform.position = new Vector3(cx, plan.Y0, cz);
            _lava.AddComponent<MeshFilter>().sharedMesh = _lavaMesh;
            MeshRenderer mr = _lava.AddComponent<MeshRenderer>();
            mr.sharedMaterial = look;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // With no look found the renderer stays off.
            mr.enabled = look != null;
        }

        /// <summary>
        /// The local climber is affected only when alive, with afflictions and ragdoll present,
        /// FinalAscentWeatherEncore.Showing unset and FinalAscentThunder.Shielded false.
        /// </summary>
        private static bool Alive(Character me)
        {
            if (me == null || me.data == null || me.data.dead) return false;
            if (me.refs?.afflictions == null || me.refs.ragdoll == null || FinalAscentWeatherEncore.Showing) return false;
            return !FinalAscentThunder.Shielded(me);
        }

        /// <summary>
        /// Inside the plan's x and z rectangle and no higher than HeatHeight world units above the
        /// surface; false when nothing is live.
        /// </summary>
        private bool In(Vector3 at)
        {
            Plan plan = _lavaFor;
            return _live && plan != null && at.x >= plan.MinX && at.x <= plan.MaxX && at.z >= plan.MinZ && at.z <= plan.MaxZ &&
                at.y <= _surface + HeatHeight;
        }

        /// <summary>
        /// Heat on the local climber while the sea is live and molten, scaled by closeness: 5 above
        /// the surface gives 0.5, so 0.015 heat; at or below the surface the full 0.03. Values
        /// under 0.01 add nothing.
        /// </summary>
        private void HeatOwn()
        {
            Character me = Character.localCharacter;
            if (!_live || _iced || Time.time < _heatAt || !Alive(me)) return;
            Vector3 at = me.Center;
            if (!In(at)) return;
            // The timer is set only once the climber is over the sea, so entering it heats at
            // once.
            _heatAt = Time.time + HeatEvery;
            float near = 1f - Mathf.Clamp01((at.y - _surface) / HeatHeight);
            if (near >= 0.01f)
                FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, near * Heat);
        }

        /// <summary>
        /// Acts while the climber's centre is at most 0.5 above the surface and the weather doesn't
        /// spare them. Each ragdoll part gets an upward acceleration of 40 to 80 every physics
        /// step, with the grounded timer reset and extra drag; injury and heat come at most once
        /// per HitPause.
        /// </summary>
        private void Push()
        {
            Character me = Character.localCharacter;
            if (!_live || _iced || FinalAscentShockFrostIce.Solid || !Alive(me)) return;
            Vector3 at = me.Center;
            if (!In(at) || at.y - 0.5f > _surface || FinalAscentWeatherApi.Spares(me, Key)) return;

            foreach (Bodypart part in me.refs.ragdoll.partList)
                part.AddForce(Vector3.up * (PushUp * UnityEngine.Random.Range(0.5f, 1f)), ForceMode.Acceleration);
            me.data.sinceGrounded = 0f;
            me.refs.movement.ApplyExtraDrag(PushDrag, true);
            if (!_toldPush)
            {
                _toldPush = true;
                Plugin.Log.LogInfo(string.Format("{0} own figure in the lava at {1:0.0} (surface {2:0.0}) - pushed out.", Tag, at.y, _surface));
            }

            // The ceiling is checked before the hit, so the sum can end a little above HitCeiling,
            // but no further hits land while it stays there.
            if (Time.time < _hitFree || me.refs.afflictions.statusSum > HitCeiling) return;
            _hitFree = Time.time + HitPause;
            FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, HitInjury);
            FinalAscentWeatherApi.Inflict(Key, Tally, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hot, HitHot);
        }

        // The host's plan: a fast rise from Y0 to Y1, then the crawl up to Y2.
        private sealed class Plan
        {
            /// <summary>
            /// Mark is the stage from Mark(); Start is on the shared clock; Fast and Slow are units
            /// per second.
            /// </summary>
            internal int Seq;
            internal int Mark;
            internal double Start;
            internal float Y0;
            internal float Y1;
            internal float Y2;
            internal float Fast;
            internal float Slow;
            internal float MinX;
            internal float MaxX;
            internal float MinZ;
            internal float MaxZ;

            /// <summary>
            /// With Y0 = 0, Y1 = 60 and Fast = 4, the fast part lasts 15 s: at 10 s the sea is at
            /// 40, at 20 s at 60 + 5 × Slow, never past Y2. A Start in the future counts as 0; a
            /// Fast of 0 skips the fast part.
            /// </summary>
            internal float Height(double now)
            {
                float t = Mathf.Max(0f, (float)FinalAscentWeatherCycle.Gap(Start, now));
                float fastFor = Fast > 0f ? Mathf.Max(0f, Y1 - Y0) / Fast : 0f;
                if (t < fastFor) return Y0 + Fast * t;
                return Mathf.Min(Y2, Mathf.Max(Y0, Y1) + Slow * (t - fastFor));
            }

            /// <summary>
            /// Twelve fields joined by '|' in invariant culture; "R" keeps the floats and the
            /// double exact through the round trip.
            /// </summary>
            internal string Write()
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                return string.Join("|", new[]
                {
                    Seq.ToString(ci), Mark.ToString(ci), Start.ToString("R", ci),
                    Y0.ToString("R", ci), Y1.ToString("R", ci), Y2.ToString("R", ci),
                    Fast.ToString("R", ci), Slow.ToString("R", ci),
                    MinX.ToString("R", ci), MaxX.ToString("R", ci), MinZ.ToString("R", ci), MaxZ.ToString("R", ci)
                });
            }

            /// <summary>
            /// Needs exactly twelve parts; the non-short-circuit &amp; tries every field, and any
            /// failure gives null.
            /// </summary>
            internal static Plan Parse(string raw)
            {
                string[] parts = raw != null ? raw.Split('|', StringSplitOptions.None) : null;
                if (parts == null || parts.Length != 12) return null;
                NumberStyles fl = NumberStyles.Float;
                CultureInfo ci = CultureInfo.InvariantCulture;
                Plan p = new Plan();
                bool ok = int.TryParse(parts[0], NumberStyles.Integer, ci, out p.Seq)
                    & int.TryParse(parts[1], NumberStyles.Integer, ci, out p.Mark)
                    & double.TryParse(parts[2], fl, ci, out p.Start)
                    & float.TryParse(parts[3], fl, ci, out p.Y0)
                    & float.TryParse(parts[4], fl, ci, out p.Y1)
                    & float.TryParse(parts[5], fl, ci, out p.Y2)
                    & float.TryParse(parts[6], fl, ci, out p.Fast)
                    & float.TryParse(parts[7], fl, ci, out p.Slow)
                    & float.TryParse(parts[8], fl, ci, out p.MinX)
                    & float.TryParse(parts[9], fl, ci, out p.MaxX)
                    & float.TryParse(parts[10], fl, ci, out p.MinZ)
                    & float.TryParse(parts[11], fl, ci, out p.MaxZ);
                return ok ? p : null;
            }
        }

        // A frozen surface height for one plan.
        private sealed class Halt
        {
            internal int Seq;
            internal int Mark;
            internal float H;

            /// <summary>
            /// Seq, mark and height as three '|' fields, the height round-trip exact.
            /// </summary>
            internal string Write()
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                return string.Join("|", new[] { Seq.ToString(ci), Mark.ToString(ci), H.ToString("R", ci) });
            }

            /// <summary>
            /// Null or empty means no halt, as does anything that is not exactly three valid
            /// fields.
            /// </summary>
            internal static Halt Parse(string raw)
            {
                string[] parts = string.IsNullOrEmpty(raw) ? null : raw.Split('|', StringSplitOptions.None);
                if (parts == null || parts.Length != 3) return null;
                CultureInfo ci = CultureInfo.InvariantCulture;
                Halt h = new Halt();
                bool ok = int.TryParse(parts[0], NumberStyles.Integer, ci, out h.Seq)
                    & int.TryParse(parts[1], NumberStyles.Integer, ci, out h.Mark)
                    & float.TryParse(parts[2], NumberStyles.Float, ci, out h.H);
                return ok ? h : null;
            }
        }
    }
}
