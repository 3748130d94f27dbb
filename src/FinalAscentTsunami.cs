/*
 * Runs one tsunami event as a single persistent component. Run creates the host, and Begin
 * rebuilds a wave timetable that every client can share from the weather seed, including for late
 * joiners. Launch measures the living players, sets the crest, water and ground heights, and makes
 * a Wave record. Update then builds the mesh, moves it along x, and hands FinalAscentFlood a
 * height curve, while FixedUpdate decides once per wave whether the local player, owned bots and
 * owned mobs get carried. In twin mode two waves start from opposite sides, meet at a shared
 * centre, sink, and leave a spray curtain and a backwash; Perma schedules the next wave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
	/// <summary>
	/// The Tsunami. One wall of water crosses the island along x, carrying whoever it
	/// catches in the open. On the extreme level two waves roll in from either side and
	/// cancel out where they meet.
	/// </summary>
	internal sealed class FinalAscentTsunami : MonoBehaviour
	{
		/// <summary>
		/// Weather key passed to every FinalAscentWeatherApi lookup, so config overrides such as
		/// "carry", "injury" and "direction" are read under this name.
		/// </summary>
		internal const string Key  = "tsunami";
		private const string Tag  = "[FinalAscent]";
		/// <summary>
		/// Crest and water heights around the campfire aim: crest is aim + 15 and water is aim −
		/// 40. With the aim at y 100 that gives a crest of 115 and water at 60.
		/// </summary>
		private const float AboveFire = 15f;
		private const float BelowPlayers = 80f;
		private const float BelowFire = 40f;
		/// <summary>
		/// Water height above the lowest player, used only when there is neither a campfire nor a
		/// map.
		/// </summary>
		private const float NoMapWater = 2f;
		/// <summary>
		/// These three tables are indexed by Tier(): 0 relaxed, 1 normal, 2 extreme, 3 impossible,
		/// 4 nightmare.
		/// </summary>
		private static readonly float[] CarryFor = { 3f, 3.5f, 4f, 5f, 10f };
		private static readonly float[] HitInjury = { 0f, 0.2f, 0.3f, 0.4f, 0.4f };
		private static readonly float[] HitCold = { 0.1f, 0.2f, 0.25f, 0.3f, 0.3f };
		/// <summary>
		/// Seconds from the end of a wave until FinalAscentFlood.Ebb starts, and how long that ebb
		/// lasts.
		/// </summary>
		private const float EbbAfter = 10f, EbbFor = 35f;
		/// <summary>
		/// Start is the distance from the centre at which the front starts and past which it ends,
		/// so the front travels 2 × Start. HalfWidth is half the wave's extent along z.
		/// </summary>
		private const float Start = 530f, HalfWidth = 450f, Thickness = 35f;
		/// <summary>
		/// The front lags by Crescent × across² toward the z edges, giving up to 30 units of bow.
		/// Crest also reuses it as the crest height above the group when there is no campfire.
		/// </summary>
		private const float Crescent = 30f;
		private const float LipShare = 0.2f, LipMin = 10f, LipMax = 36f, FaceReach = 0.5f;
		/// <summary>
		/// At 32 u/s one crossing takes 2 × 530 / 32 ≈ 33.1 s. WaveAt is the lead from launch time
		/// to StartAt, RumbleAt is when the sound starts after launch, and BuildLead is the delay
		/// before the mesh is built.
		/// </summary>
		private const float SpeedBase = 32f, WarnLead = 3f, RumbleAt = 5f, WaveAt = 17f, BuildLead = 1.5f;
		private const float FaceFoam = 0.45f, ContactFoam = 13f;
		/// <summary>
		/// Range, in seconds, of the seeded random pause between consecutive waves in LaunchAt.
		/// </summary>
		private const float PermaMin = 90f, PermaMax = 300f;
		/// <summary>
		/// Carry velocity for a single wave: 0.9 × wave speed along x, 3.5 upward, and 12 against
		/// FinalAscentDescentRules.UphillZ.
		/// </summary>
		private const float CarryShare = 0.9f, CarryAway = 12f, CarryLift = 3.5f;
		private const float CarryCatch = 6f;
		/// <summary>
		/// A sheltering check casts rays this long toward the oncoming wave; the two extra side
		/// rays are turned ±25° about y.
		/// </summary>
		private const float ShelterReach = 5f;
		private const float ShelterSpread = 25f;
		private const string Fall = "Au_Waterfall_Middle";
		private const string Quake = "Au_Earth_Rumble";
		private const string Rush = "Au_Ambience_WindRough";
		private const string Boom = "Au_WaterExplosion";
		private const float RumbleLoud = 0.7f;
		/// <summary>
		/// Sound distances: voices reach HearFar, and the low-pass opens from 500 Hz at 900 units
		/// to full at 40 units.
		/// </summary>
		private const float HearNear = 40f, HearFar = 3000f, MuffleLow = 500f, MuffleFar = 900f;
		/// <summary>
		/// When the camera is under water, cutoff and volume move toward these values. UnderLoud
		/// (0.55) is also used as a plain factor in the wave geometry, so changing it reshapes the
		/// wave too.
		/// </summary>
		private const float UnderCut = 320f, UnderLoud = 0.55f;
		private const float FadeFor = 3f;
		private const float SideFade = 130f;
		/// <summary>
		/// Per-object carry decision for the current wave: the time the carry ends, or −1 if
		/// spared. Launch clears it.
		/// </summary>
		private readonly Dictionary<UnityEngine.Object, float> _swept = new Dictionary<UnityEngine.Object, float>();
		/// <summary>
		/// The same for the mate of a twin wave.
		/// </summary>
		private readonly Dictionary<UnityEngine.Object, float> _sweptMate = new Dictionary<UnityEngine.Object, float>();
		/// <summary>
		/// Active mobs, refreshed at most every 0.5 s (see _mobsAt) so FixedUpdate does not scan
		/// the manager every step.
		/// </summary>
		private readonly List<Mob> _mobs = new List<Mob>();
		private float _mobsAt;
		/// <summary>
		/// The one live component; the static properties all read through it.
		/// </summary>
		private static FinalAscentTsunami _instance;
		private FinalAscentTsunami.Wave _wave;
		private readonly List<FinalAscentTsunami.Layer> _layers = new List<FinalAscentTsunami.Layer>();
		private bool _active;
		/// <summary>
		/// _top is the crest height, _ground is 1 below the lowest player's centre, _bottom is 80
		/// below it, and _water is the flood level behind the wave. All of the shape maths reads
		/// these.
		/// </summary>
		private float _top, _ground, _bottom, _water;
		private Vector3 _center;
		/// <summary>
		/// Index of the wave _due was last computed for; −1 forces Perma to recompute.
		/// </summary>
		private int _dueFor = -1;
		private float _rumbleAt;
		private float _loud;
		private float _under;
		/// <summary>
		/// Time at which the ebb starts; 0 means none is pending. Holds keeps reporting true while
		/// it is above 0.
		/// </summary>
		private float _ebbAt;
		// The depth copy this camera owes for the wave's water - see Depth.
		private UniversalAdditionalCameraData _depthCam;
		/// <summary>
		/// The camera's depth option as it was before Depth(true), put back by Depth(false).
		/// </summary>
		private CameraOverrideOption _depthWas;
		/// <summary>
		/// Number of waves launched or skipped since _began. Its parity flips the direction and its
		/// value indexes LaunchAt.
		/// </summary>
		private int _count;
		/// <summary>
		/// Cycle time of the next permanent wave, from LaunchAt(_count).
		/// </summary>
		private double _due;
		/// <summary>
		/// Perma tries at most one Launch per second, which matters when Launch returns early for
		/// lack of players.
		/// </summary>
		private float _retryAt;
		private float _dir;
		// One-shots without a voice of their own.
		private AudioSource _near;
		private double _began;
		/// <summary>
		/// When 0 or more, this overrides the carry seconds in Decide; TwinFixed sets it only
		/// around its Creatures calls.
		/// </summary>
		private float _carryFixed = -1f;
		/// <summary>
		/// Handle of the scene the wave was launched in; Update drops the wave when the active
		/// scene differs.
		/// </summary>
		private int _scene;
		/// <summary>
		/// Next warm-up step for Prepare.
		/// </summary>
		private static int _prepared;
		private const int FaceSteps = 16;
		private const float ShoveMost = 70f;
		/// <summary>
		/// Triangle indices shared by every mesh Shape makes, rebuilt only when the profile's
		/// vertex count per ring changes.
		/// </summary>
		private static int[] _tris;
		private static int _trisRing;
		/// <summary>
		/// Render queue from AfterFog, cached per scene and stage.
		/// </summary>
		private static int _fogQueue;
		private const int ChurnSamples = 6;
		private const int ChurnSteps = 6;
		private const float ChurnSpan = 260f;
		private ParticleSystem _churn;
		private const float SprayRate = 160f;
		private const string MeetKey = "APXEW2";
		/// <summary>
		/// Allowed difference in seconds between the host's _began and ours for TwinAdopt to accept
		/// the host's point. Begin also adds it to a wave's lifetime.
		/// </summary>
		private const double MeetSlack = 10d;
		/// <summary>
		/// Twin crash injury, full-speed carry share, upward speed while carried, and extra fall
		/// seconds after the carry.
		/// </summary>
		private const float TwinInjury = 1.2f, TwinCarryShare = 1f, TwinLift = 2f, TwinDown = 2.5f;
		/// <summary>
		/// Fronts meet half of MeetPast's distance past the centre. Sunk meshes then drop by 0.45
		/// of the wave height over 1.6 s.
		/// </summary>
		private const float MeetShare = 0.5f, CancelFor = 1.6f, CancelSink = 0.45f;
		/// <summary>
		/// After a twin crash the ebb starts after 6 s, and the backwash pulls at up to 7 u/s for 7
		/// s.
		/// </summary>
		private const float TwinEbbAfter = 6f, BackwashFor = 7f, BackwashSpeed = 7f, BackwashCatch = 2.5f;
		private const float CurtainFor = 2.2f, CurtainRate = 900f, CurtainThick = 12f, CurtainNear = 120f;
		private const float CrashNear = 80f;
		/// <summary>
		/// True when this run is the extreme level, which makes Launch add a mate wave.
		/// </summary>
		private bool _twinRun;
		/// <summary>
		/// Static so the static Swept can choose the twin carry velocity.
		/// </summary>
		private static bool _twinSweep;
		/// <summary>
		/// True once _center comes from the host's room property, or when this client is the host
		/// and published it.
		/// </summary>
		private bool _twinAdopted;
		/// <summary>
		/// Impact runs at most once per launch; TwinLaunch resets this flag.
		/// </summary>
		private bool _impacted;
		/// <summary>
		/// Wave index that the host's room property must carry for TwinAdopt to accept it.
		/// </summary>
		private int _twinK = -1;
		private float _backwashUntil, _backwashX;
		private ParticleSystem _curtain;
		private float _curtainUntil;
		private float _curtainX;
		/// <summary>
		/// Remembers that sinking meshes existed, so Collapse restores camera depth once on the
		/// step they run out.
		/// </summary>
		private bool _sinkingWas;
		private readonly List<Sinking> _sinking = new List<Sinking>();
		private static readonly Color Deep = new Color(0.08f, 0.3f, 0.55f, 1f);
		private static readonly Color Foam = new Color(0.94f, 0.98f, 1f, 1f);
		/// <summary>
		/// Reflection handles to the mob's state property and its nested enum. Decide sets the
		/// state to the enum's 0 value when a mob is swept, and skips that if either lookup
		/// returned null.
		/// </summary>
		private static readonly PropertyInfo MobStateField = AccessTools.Property(typeof(Mob), "mobState");
		private static readonly Type MobStateType = AccessTools.Inner(typeof(Mob), "MobState");
		/// <summary>
		/// Static because the static Swept reads it; Launch sets it to 64 on nightmare and 32
		/// otherwise.
		/// </summary>
		private static float _speed = SpeedBase;
		/// <summary>
		/// int.MinValue makes the first AfterFog call miss the cache.
		/// </summary>
		private static int _fogFor = int.MinValue, _fogStage = int.MinValue;

		/// <summary>
		/// True while a wave runs, or after one ends until its ebb has been started.
		/// </summary>
		internal static bool Holds {
			get {
				// _ebbAt > 0 keeps this true through the gap between a finished wave and its ebb.
				return _instance != null && ((_instance._wave != null && !_instance._wave.Done) || _instance._ebbAt > 0f);
			}
		}

		/// <summary>
		/// Seconds left until the current wave starts moving, or 0 once it is moving or there is
		/// none.
		/// </summary>
		internal static float RollsIn {
			get {
				Wave wave = _instance != null ? _instance._wave : null;
				if (wave == null || wave.Done) {
					return 0f;
				}
				return Mathf.Max(0f, wave.StartAt - Time.time);
			}
		}

		/// <summary>
		/// True while the local player is being carried by the main wave or its mate.
		/// </summary>
		internal static bool Sweeping {
			get {
				Wave wave = _instance != null ? _instance._wave : null;
				return wave != null && (Carries(wave) || Carries(wave.Mate));
			}
		}

		private static bool Carries(Wave wave) {
			return wave != null && wave.Decided && !wave.Sheltered && Time.time < wave.CarryUntil;
		}

		/// <summary>
		/// Turning off only clears _active, which stops Perma scheduling; a wave already under way
		/// still finishes. Turning on reads the twin mode again and restarts the timetable.
		/// </summary>
		internal static void Run(bool on) {
			if (on) {
				if (_instance == null) {
					var host = new GameObject("FA_Tsunami");
					DontDestroyOnLoad(host);
					_instance = host.AddComponent<FinalAscentTsunami>();
				}
				_instance._twinRun = FinalAscentWeather.RunsExtreme(Key);
				_instance.Begin();
				return;
			}
			if (_instance != null) {
				_instance._active = false;
			}
		}

		/// <summary>
		/// Each gap uses a System.Random seeded from FinalAscent.Seed and the wave index, so every
		/// client gets the same timetable. Wave 0 is at _began. Each later wave adds lead + travel
		/// + a pause of 90–300 s, plus 3 s from the second step on. For example, on normal with a
		/// draw of 0.5, wave 1 is 17 + 33.1 + 195 ≈ 245 s after _began.
		/// </summary>
		private double LaunchAt(int k) {
			double at = _began;
			for (var i = 1; i <= k; i++) {
				var gap = new System.Random(FinalAscent.Seed * 31 + i * 7919);
				at += (i > 1 ? 3f : 0f) + WaveAtNow() + Travel() + Mathf.Lerp(PermaMin, PermaMax, (float)gap.NextDouble());
			}
			return at;
		}

		private static float WaveAtNow() {
			return FinalAscentWeatherApi.Nightmare(Key) ? 11f : WaveAt;
		}

		private static float Travel() {
			// Crossing time: 1060 / 64 ≈ 16.6 s on nightmare, 1060 / 32 ≈ 33.1 s otherwise.
			return 2f * Start / (FinalAscentWeatherApi.Nightmare(Key) ? 64f : SpeedBase);
		}

		private static bool FromLeft {
			get {
				// The config "direction" wins; by default the wave comes from the side the weather
				// currently blows from.
				return FinalAscentWeatherApi.S(Key, "direction", FinalAscentWeather.BlowsLeft ? "left" : "right") == "left";
			}
		}

		internal static bool TwinNext {
			get {
				// Also true when another weather is applied and the fierce queue expects a tsunami
				// next.
				return FinalAscentWeather.RunsExtreme(Key)
					|| (FinalAscentWeather.Applied != Key
						&& FinalAscentFierce.Has(Key) && FinalAscentFierce.Expected());
			}
		}

		/// <summary>
		/// Works back from how long the weather has already run, so a client that joins late lands
		/// on the same wave and position as the others.
		/// </summary>
		private void Begin() {
			_active = true;
			_dueFor = -1;
			double away = FinalAscentWeatherApi.RunningFor(Key);
			double now = FinalAscentWeatherCycle.Now();
			// away is at most about 0 for a fresh start, so _began ≈ now and the first wave is due
			// at once.
			_began = now - Math.Max(0d, away);
			var catchUp = 0;
			if (away > 0.5 && FinalAscentPerma.Is(Key)) {
				// Skips ahead while wave catchUp's whole life (start, lead, travel, MeetSlack and
				// 35 s) is over and the next wave has already begun. It stops at the wave that is
				// running or the last one that ended, with 1000 as a hard stop.
				while (catchUp < 1000 && now > LaunchAt(catchUp) + (catchUp > 0 ? 3f : 0f) + WaveAtNow()
				       + Travel() + MeetSlack + 35d
				       && now > LaunchAt(catchUp + 1))
					catchUp++;
			}
			_count = catchUp;
			// Even-numbered waves come from the FromLeft side and odd ones from the other side,
			// matching Perma.
			_dir = (FromLeft ? 1f : -1f) * (catchUp % 2 == 0 ? 1f : -1f);
			double due = LaunchAt(catchUp) + (catchUp > 0 ? 3f : 0f);
			// The latest wave is over but the next is not due yet, so this client counts it as
			// done and waits in Perma.
			if (away > 0.5 && now > due + WaveAtNow() + Travel() + MeetSlack + 35d) {
				Plugin.Log.LogInfo(string.Format("{0} Tsunami: wave {1} has already passed and ebbed for the others - none for the late joiner.",
					Tag, catchUp + 1));
				_count = catchUp + 1;
				return;
			}
			// Shifting from into the past puts StartAt, and so the front, where it is for everyone
			// else. A joiner 20 s late gets from = Time.time − 20.
			Launch(false, Time.time - (float)(now - due));
			if (away > 0.5)
				Plugin.Log.LogInfo(string.Format("{0} Tsunami: late joiner joins wave {1} ({2:0} s after its start).",
					Tag, catchUp + 1, now - due));
		}

		private void Launch(bool warn, float from) {
			// Clean first, so a wave still running has its water released and its visuals dropped
			// before the new one replaces it.
			Clean();
			var foot = float.MaxValue;
			Vector3 group = Vector3.zero;
			var n = 0;
			foreach (Character c in PlayerHandler.GetAllPlayerCharacters()) {
				if (c == null || c.data == null || c.data.dead) {
					continue;
				}
				foot = Mathf.Min(foot, c.Center.y);
				group += c.Center;
				n++;
			}
			// Returns before _count++, so Perma retries the same wave index a second later.
			if (n == 0) {
				Plugin.Log.LogWarning(Tag + " Tsunami: no players - no wave.");
				return;
			}
			// The warning shows only if the wave has not yet started on this client's clock.
			if (warn && from > Time.time) {
				FinalAscentWeatherWarn.Show(FinalAscentWeatherBook.Of(Key));
			}
			_center = group / n;
			_top = Crest(_center);
			Campfire campfire = FinalAscentFlood.Target();
			// With a campfire, water is 40 below its aim; otherwise it is crest − 55.
			_water = (campfire != null) ? FinalAscentFlood.Aim(campfire).y - BelowFire : _top - AboveFire - BelowFire;
			// An active flood cap limits the crest to 15 above the lowest player plus the cap, and
			// the water follows 55 below that crest.
			float cap = FinalAscentFlood.GrownCap(out ChainKind gin);
			if (!float.IsInfinity(cap)) {
				float asked = _top;
				_top = Mathf.Min(_top, foot + cap + AboveFire);
				_water = Mathf.Min(_water, _top - AboveFire - BelowFire);
				Plugin.Log.LogInfo(string.Format("{0} Flood cap {1} {2:0}: tsunami crest {3:0} -> {4:0}, water {5:0}.",
					Tag, gin, cap, asked, _top, _water));
			}
			// Without a map or campfire the heights come only from the players: water sits 2 above
			// the lowest centre.
			if (campfire == null && !MapHandler.Exists) {
				_water = foot + NoMapWater;
				Plugin.Log.LogInfo(string.Format("{0} Tsunami: no map - crest {1:0}, water behind at {2:0} (players).", Tag,
					_top, _water));
			}
			_scene = (int)SceneManager.GetActiveScene().handle;
			_ground = foot - 1f;
			_bottom = foot - BelowPlayers;
			_speed = (FinalAscentWeatherApi.Nightmare(Key)) ? 64f : SpeedBase;
			float lead = WaveAtNow();
			_rumbleAt = from + RumbleAt;
			// BuildAt counts from now, not from from, so a late joiner still waits 1.5 s before
			// the mesh is built.
			_wave  = new FinalAscentTsunami.Wave {
				Dir = _dir, StartAt = from + lead,
				BuildAt = Time.time + BuildLead,
			};
			// In twin mode TwinLaunch overwrites Dir and adds the mate.
			TwinLaunch(_wave);
			_swept.Clear();
			_sweptMate.Clear();
			_count++;
		}

		/// <summary>
		/// Crest height: campfire aim + 15, or the group's mean y + 30. In Kiln or Citadel it is
		/// raised to the summit rock when Summit returns a number.
		/// </summary>
		private static float Crest(Vector3 group) {
			Campfire campfire = FinalAscentFlood.Target();
			float above = (campfire != null) ? FinalAscentFlood.Aim(campfire).y + AboveFire : group.y + Crescent;
			Place where = FinalAscentPlace.Current();
			if (where == Place.Kiln || where == Place.Citadel) {
				float rock = FinalAscentFlood.Summit();
				if (!float.IsNaN(rock)) {
					above = Mathf.Max(above, rock);
				}
			}
			return above;
		}

		/// <summary>
		/// Does one warm-up step per call (four sound clips, the wave shader, the sea noise) and
		/// does nothing after the sixth call, so the loading is spread over several calls.
		/// </summary>
		internal static void Prepare() {
			switch (_prepared) {
			default:
				return;
			case 0:
				Warm(Fall);
				break;
			case 1:
				Warm(Quake);
				break;
			case 2:
				Warm(Rush);
				break;
			case 3:
				Warm(Boom);
				break;
			case 4:
				// Reading the property is the whole step; the value is thrown away.
				_ = FinalAscentFlood.WaveShader;
				break;
			case 5:
				FinalAscentFlood.LendWater(null, "_Noise", "_SeaNoise");
				break;
			}
			_prepared++;
		}

		/// <summary>
		/// Loads the clip's sample data ahead of time if it is not loaded yet.
		/// </summary>
		private static void Warm(string clipName) {
			AudioClip clip = FinalAscentLarder.Sound(clipName);
			if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) {
				clip.LoadAudioData();
			}
		}

		private static int Tier() {
			if (FinalAscentWeatherApi.Nightmare(Key)) {
				return 4;
			}
			switch (FinalAscentWeatherApi.Level(Key)) {
			case ApoLevel.Relaxed:
				return 0;
			case ApoLevel.Extreme:
				return 2;
			case ApoLevel.Impossible:
				return 3;
			default:
				return 1;
			}
		}

		/// <summary>
		/// The config "carry" overrides the table, e.g. tier 1 gives 3.5 s.
		/// </summary>
		private static float CarryNow(int tier) {
			return FinalAscentWeatherApi.F(Key, "carry", CarryFor[tier]);
		}

		/// <summary>
		/// Destroys the object after the delay, along with only the materials named FA_Tsunami* and
		/// the mesh named FA_TsunamiWave. Those are the ones this class makes, so borrowed
		/// materials and meshes are left alone.
		/// </summary>
		private static void Shed(GameObject go, float delay) {
			if (go == null) {
				return;
			}
			foreach (Renderer drawn in go.GetComponentsInChildren<Renderer>(true)) {
				Material mat = drawn != null ? drawn.sharedMaterial : null;
				if (mat != null && mat.name.StartsWith("FA_Tsunami")) {
					Destroy(mat, delay);
				}
			}
			MeshFilter filter = go.GetComponent<MeshFilter>();
			if (filter != null && filter.sharedMesh != null && filter.sharedMesh.name == "FA_TsunamiWave") {
				Destroy(filter.sharedMesh, delay);
			}
			Destroy(go, delay);
		}

		private void Clean() {
			// A wave that was flooding and gets discarded releases its flood curve and schedules
			// the normal ebb, so its water does not stay behind.
			if (_wave != null && _wave.Flooding && !_wave.Done) {
				FinalAscentFlood.SwellEverywhere();
				FinalAscentFlood.Curve = null;
				_ebbAt = Time.time + EbbAfter;
				Plugin.Log.LogInfo(Tag + " Tsunami: running wave discarded - its water ebbs.");
			}
			if (_wave != null && _wave.Look != null) {
				Shed(_wave.Look, 0f);
			}
			TwinClean();
			_wave = null;
			Silence();
			Depth(false);
		}

		/// <summary>
		/// Curl size: 20% of crest height above ground, clamped to 10..36. With a 100-unit wave,
		/// Lip is 20, Reach is 50, and ToeAhead is 0.55 × 20 + 50 = 61.
		/// </summary>
		private float Lip() {
			return Mathf.Clamp((_top - _ground) * LipShare, LipMin, LipMax);
		}

		private float Reach() {
			return (_top - _ground) * FaceReach;
		}

		private float ToeAhead() {
			return UnderLoud * Lip() + Reach();
		}

		/// <summary>
		/// How far behind the front Churn looks for terrain. held is the share of the face standing
		/// above the flood level; the higher the water, the smaller held, the shallower the pool
		/// term, and the longer the reach behind the front.
		/// </summary>
		private float WaterBehind() {
			float soak = _top - 2.4f * Lip();
			float level = Level();
			float held = Mathf.Clamp01((soak - level) / Mathf.Max(soak - _ground, 1f));
			float pool = UnderLoud * Lip() + Reach() * held * held;
			return ToeAhead() - pool + 8f;
		}

		private float Level() {
			return _water;
		}

		/// <summary>
		/// The flood's edge trails the front by ToeAhead + 28, which is where Swell and SwellFront
		/// put it.
		/// </summary>
		private float FloodFrom() {
			return ToeAhead() + 35f - 7f;
		}

		/// <summary>
		/// Returns the water surface height at a point inside the wave body, or NaN when the point
		/// is outside it. FinalAscentFlood's Curve and Inside both rely on that NaN.
		/// </summary>
		private float BodyHeight(Wave wave, Vector3 at) {
			if (wave == null || wave.Done || wave.Look == null || Time.time < wave.StartAt
			    || Mathf.Abs(at.z - _center.z) > HalfWidth - 65f) {
				return float.NaN;
			}
			// Along the direction of travel: ahead of the front there is nothing.
			float along = (FrontX(wave, at.z) - at.x) * wave.Dir;
			// along counts back from the toe: 0 at the toe, positive behind it. Points more than
			// ToeAhead + 35 behind or 70 ahead are outside.
			if (along > ToeAhead() + 35f || along < -70f) {
				return float.NaN;
			}
			// Surface motion keyed to the sideways offset (mirrored for −x waves) and the time
			// since start.
			var move = new Motion((at.z - _center.z) * wave.Dir, Time.time - wave.StartAt);
			float level = Level();
			float face = _top - 2.4f * Lip();
			float reach = Reach();
			float height = 0f;
			float lowB = float.NaN;
			// Climbs the underside from the ground to the base of the curl in 16 steps. At height
			// fraction down, the face lies reach × (1 − down²) behind the toe, moved by the shove.
			// The first height where the point is ahead of the face brackets the surface.
			for (var i = 0; i <= FaceSteps; i++) {
				float under = Mathf.Lerp(_ground, face, (float)i / FaceSteps);
				float down = (face - under) / Mathf.Max(face - _ground, 1f);
				float ride = along - (reach * (1f - down * down) - move.Shove(Up(under, level)));
				if (ride < 0f) {
					// Linear zero crossing between the last two samples: with ride at 2 then −2,
					// the height is halfway between them. If the point is ahead already at ground
					// level, it is in front of the wave and gets NaN.
					return float.IsNaN(lowB) ? float.NaN : Mathf.Lerp(height, under, lowB / (lowB - ride));
				}
				height = under;
				lowB = ride;
			}
			// Past the whole face but still under the curl, the surface is the curl's base height.
			if (along < reach - move.Shove(Up(face, level))) {
				return face;
			}
			// Further back, the height comes from the crown profile plus the vertical heave,
			// scaled by how high above the water that spot is.
			float overtop = Upper(ToeAhead() - along, level);
			return overtop + move.Heave * Up(overtop, level);
		}

		/// <summary>
		/// x is in profile coordinates, with ToeAhead minus along mapping a point onto it. The five
		/// points must match the first five of Shape's spine. Where segments overlap along x, the
		/// highest one wins; outside them the answer is the flood level.
		/// </summary>
		private float Upper(float x, float level) {
			float top = _top;
			float lip = Lip();
			Vector2[] crown = {
				new Vector2(-35f, level - 3f),
				new Vector2(-19.25f, level + (top - level) * 0.35f),
				new Vector2(-0.8f * lip, top - 0.35f * lip),
				new Vector2(0.4f * lip, top),
				new Vector2(1.4f * lip, top - LipShare * lip),
			};
			float high = float.NaN;
			for (var i = 0; i < crown.Length - 1; i++) {
				Vector2 a = crown[i], b = crown[i + 1];
				if (x >= Mathf.Min(a.x, b.x) && x <= Mathf.Max(a.x, b.x)) {
					// A segment under 0.01 wide counts as vertical and takes its far end.
					var y = Mathf.Lerp(a.y, b.y, Mathf.Abs(b.x - a.x) < 0.01f ? 1f : (x - a.x) / (b.x - a.x));
					high = float.IsNaN(high) ? y : Mathf.Max(high, y);
				}
			}
			return !float.IsNaN(high) ? high : level;
		}

		/// <summary>
		/// Smoothly maps a height to 0 at the flood level and 1 at the crest; the 1-unit floor
		/// avoids dividing by zero.
		/// </summary>
		private float Up(float y, float level) {
			return Mathf.SmoothStep(0f, 1f, (y - level) / Mathf.Max(_top - level, 1f));
		}

		/// <summary>
		/// Inverse of the face curve: the face height at a distance behind the toe. behind 0 gives
		/// the ground, and behind ≥ Reach gives the base of the curl.
		/// </summary>
		private float FaceAt(float behind) {
			float share = Mathf.Sqrt(Mathf.Clamp01(1f - behind / Mathf.Max(Reach(), 1f)));
			float face = _top - 2.4f * Lip();
			return face - (face - _ground) * share;
		}

		/// <summary>
		/// Toe x at a given z. At StartAt it is Start behind the centre (the centre line itself is
		/// 30 further back at the edges). It reaches the centre after Start / speed (16.6 s at 32
		/// u/s) and the far side after Travel.
		/// </summary>
		private float FrontX(Wave wave, float z) {
			float across = Mathf.Clamp((z - _center.z) / HalfWidth, -1f, 1f);
			return _center.x - wave.Dir * Start + wave.Dir * (_speed * (Time.time - wave.StartAt) - Crescent * across * across);
		}

		private void Update() {
			// A scene change drops everything at once, including any pending ebb, because the
			// water belonged to the old scene.
			if (_wave != null && SceneManager.GetActiveScene().handle != (SceneHandle)_scene) {
				Clean();
				_ebbAt = 0f;
				if (_churn != null) {
					Shed(_churn.gameObject, 0f);
					_churn = null;
				}
				Plugin.Log.LogInfo(Tag + " Tsunami: scene changed - the wave is dropped.");
			}
			Sound();
			if (_ebbAt > 0f && Time.time >= _ebbAt) {
				_ebbAt = 0f;
				FinalAscentFlood.Ebb(EbbFor);
			}
			// Collapse runs every frame, even with no wave, so twin meshes keep sinking and the
			// curtain keeps emitting after Meet.
			Collapse();
			Wave wave = _wave;
			if (wave == null || wave.Done) {
				Perma();
				return;
			}
			if (wave.Mate != null) {
				TwinStep(wave);
				return;
			}
			// Foresee is deferred to the next frame after the build; it also runs when the wave
			// starts, whichever comes first.
			if (wave.Look == null && Time.time >= wave.BuildAt) {
				Build(wave);
				wave.ForeseeFrame = Time.frameCount + 1;
			}
			if (wave.ForeseeFrame > 0 && (Time.frameCount >= wave.ForeseeFrame || Time.time >= wave.StartAt)) {
				wave.ForeseeFrame = 0;
				FinalAscentFlood.Foresee(Level());
			}
			// Before StartAt the built mesh waits at the start line.
			if (Time.time < wave.StartAt) {
				if (wave.Look != null) {
					wave.Look.transform.position = new Vector3(_center.x - wave.Dir * Start, 0f, _center.z);
				}
				return;
			}
			// Covers a late joiner whose StartAt passed before BuildAt.
			if (wave.Look == null) {
				Build(wave);
				FinalAscentFlood.Foresee(Level());
			}
			// On the first moving frame, the flood is told its level, resting depth, direction,
			// starting edge and centre, and from then on it asks BodyHeight for heights.
			if (!wave.Flooding) {
				wave.Flooding = true;
				_ebbAt = 0f;
				FinalAscentFlood.Swell(Level(), FinalAscentFlood.EbbRest(_bottom), wave.Dir,
					FrontX(wave, _center.z) - wave.Dir * FloodFrom(), _center);
				FinalAscentFlood.Curve = body => BodyHeight(wave, body);
			}
			float front = FrontX(wave, _center.z);
			wave.Look.transform.position = new Vector3(front, 0f, _center.z);
			if (wave.Sheet != null) {
				wave.Sheet.SetFloat("_Light", FinalAscentFlood.DayLight);
				wave.Sheet.SetFloat("_Clock", Time.time - wave.StartAt);
				FinalAscentFlood.DarkWater();
			}
			Fade(wave, front);
			FinalAscentFlood.SwellFront(front - wave.Dir * FloodFrom());
			Churn(wave);
			// Ends once the central front is more than Start past the centre. Spray is moved off
			// the mesh and froth is shed with a 3 s delay so their particles fade, while the mesh
			// goes at once.
			if ((front - _center.x) * wave.Dir > Start) {
				wave.Done = true;
				FinalAscentFlood.SwellEverywhere();
				FinalAscentFlood.Curve = null;
				if (_churn != null) {
					Shed(_churn.gameObject, FadeFor);
					_churn = null;
				}
				if (wave.Spray != null) {
					wave.Spray.transform.SetParent(transform, true);
					Shed(wave.Spray.gameObject, FadeFor);
					wave.Spray = null;
				}
				Shed(wave.Look, 0f);
				wave.Look = null;
				Depth(false);
				// late is how far past the scheduled end this happens; the ebb waits 10 s minus
				// that. A joiner arriving 20 s after the end gets an ebb after the 0.1 s floor.
				float late = Mathf.Max(0f, Time.time - wave.StartAt - Travel());
				_ebbAt = Time.time + Mathf.Max(0.1f, EbbAfter - late);
			}
		}

		/// <summary>
		/// Fades the mesh in over its first 3 s and out over its last 3 s of travel: with 48 units
		/// left at 32 u/s, shown is 0.5. Spray emission follows the same factor.
		/// </summary>
		private void Fade(Wave wave, float front) {
			float left = Start - (front - _center.x) * wave.Dir;
			float shown = Mathf.Clamp01((Time.time - wave.StartAt) / FadeFor) * Mathf.Clamp01(left / (_speed * FadeFor));
			Camera eye = Eye();
			bool inside = eye != null && FinalAscentFlood.Covers(eye.transform.position);
			// Eases the camera-under-water value by 3 per second, so it takes a third of a second
			// to switch.
			wave.Inside = Mathf.MoveTowards(wave.Inside, inside ? 1f : 0f, Time.deltaTime * 3f);
			if (wave.Sheet != null) {
				wave.Sheet.SetFloat("_Fade", shown);
				wave.Sheet.SetFloat("_Inside", wave.Inside);
			}
			if (wave.Spray != null) {
				ParticleSystem.EmissionModule emission = wave.Spray.emission;
				emission.rateOverTime = SprayRate * shown;
			}
		}

		/// <summary>
		/// Launches the next wave of a permanent tsunami once the shared cycle clock reaches its
		/// due time.
		/// </summary>
		private void Perma() {
			if (!_active || !FinalAscentPerma.Is(Key)) {
				return;
			}
			if (_dueFor != _count) {
				_dueFor = _count;
				_due    = LaunchAt(_count);
			}
			if (Time.time >= _retryAt && FinalAscentWeatherCycle.Reached(_due)) {
				_retryAt = Time.time + 1f;
				// from sits 3 s after the moment the due time was reached, so StartAt lands lead +
				// 3 s after it on every client, however late this frame is.
				float from = Time.time - (float)FinalAscentWeatherCycle.Elapsed(_due) + WarnLead;
				_dir = (FromLeft ? 1f : -1f) * (_count % 2 == 0 ? 1f : -1f);
				Launch(true, from);
			}
		}

		/// <summary>
		/// The lower bound keeps points far below the players out of the body.
		/// </summary>
		private bool Inside(Wave wave, Vector3 at) {
			float line = BodyHeight(wave, at);
			return !float.IsNaN(line) && at.y < line && at.y > _bottom;
		}

		/// <summary>
		/// Backwash runs first and on its own, because it continues after a twin wave has ended.
		/// </summary>
		private void FixedUpdate() {
			Backwash();
			Wave wave = _wave;
			if (wave == null || wave.Done || Time.time < wave.StartAt || wave.Look == null) {
				return;
			}
			if (wave.Mate != null) {
				TwinFixed(wave);
				return;
			}
			Creatures(wave);
			Character me = Character.localCharacter;
			if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.ragdoll == null) {
				return;
			}
			// The local player is judged once per wave, on the first step inside the body. A
			// spared or sheltered player stays untouched for the rest of that wave, even if the
			// shelter is lost later.
			if (!wave.Decided && Inside(wave, me.Center)) {
				wave.Decided = true;
				wave.Sheltered = FinalAscentWeatherApi.Spares(me, Key) || Shelter(me, wave.Dir);
				if (!wave.Sheltered) {
					Hit(me, wave);
				}
			}
			if (wave.Decided && !wave.Sheltered) {
				if (Time.time < wave.CarryUntil) {
					Carry(me, wave.Dir);
				} else if (wave.CarryFrom != Vector3.zero) {
					FinalAscentWeatherApi.Deed(Key, 232, Vector3.Distance(me.Center, wave.CarryFrom) * CharacterStats.unitsToMeters);
					wave.CarryFrom = Vector3.zero;
				}
			}
		}

		/// <summary>
		/// Tier 1 example: 3.5 s carry, 0.2 injury, and 0.2 cold in Alpine only. Spike boots cancel
		/// the carry and the fall but not the injury or cold.
		/// </summary>
		private void Hit(Character me, Wave wave) {
			int tier = Tier();
			float seconds = CarryNow(tier);
			float injury   = FinalAscentWeatherApi.F(Key, "injury", HitInjury[tier]);
			// Marked for the carry time plus 4 s, the same span for which fall damage is capped.
			FinalAscentWeatherApi.Mark(Key, seconds + 4f);
			if (seconds > 0f && FinalAscentSpikeBoots.Protect(me, AboveFire, Key)) {
				seconds = 0;
			} else {
				if (me.refs.climbing != null) me.refs.climbing.StopAnyClimbing();
				if (seconds > 0f && me.photonView != null && PhotonNetwork.InRoom)
					me.photonView.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
				if (me.refs.movement != null) me.refs.movement.CapFallDamage(0f, seconds + 4f);
			}
			if (injury > 0f && me.refs.afflictions != null) FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, injury);
			if (FinalAscentPlace.Current() == Place.Alpine && me.refs.afflictions != null) FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, HitCold[tier]);
			wave.CarryUntil = Time.time + seconds;
			wave.CarryFrom  = me.Center;
			Shot(Boom, 0.6f, 1f);
		}

		private void Creatures(Wave wave) {
			// Only bots whose photon view this client owns are moved, so each bot is pushed by
			// exactly one client.
			foreach (Character bot in Character.AllBotCharacters) {
				if (bot == null || bot.data == null || bot.data.dead || bot.photonView == null || !bot.photonView.IsMine
				    || bot.refs == null || bot.refs.ragdoll == null) {
					continue;
				}
				if (Decide(bot, bot.Center, wave) > Time.time) {
					Carry(bot, wave.Dir);
				}
			}
			if (Time.time >= _mobsAt) {
				_mobsAt = Time.time + 0.5f;
				_mobs.Clear();
				MobManager manager = MobManager.instance;
				if (manager != null) {
					foreach (Mob mob in manager.mobs) {
						if (mob != null && mob.isActiveAndEnabled) {
							_mobs.Add(mob);
						}
					}
				}
			}
			foreach (Mob mob in _mobs) {
				if (mob == null || mob.photonView == null || !mob.photonView.IsMine) {
					continue;
				}
				// Mobs have no ragdoll; their single rigidbody is eased toward the carry velocity
				// with the same rate as Carry.
				Rigidbody pull = Decide(mob, mob.transform.position, wave) > Time.time ? mob.GetComponent<Rigidbody>() : null;
				if (pull != null) {
					pull.linearVelocity = Vector3.Lerp(pull.linearVelocity, Swept(wave.Dir),
						1f - Mathf.Exp(-6f * Time.fixedDeltaTime));
				}
			}
		}

		/// <summary>
		/// Returns the time until which this object is carried, or -1. The choice is made once per
		/// object per wave and cached in _swept, or _sweptMate for a twin's mate, which Launch clears. Spared objects store -1, so
		/// they are never checked again during that wave.
		/// </summary>
		private float Decide(UnityEngine.Object who, Vector3 at, Wave wave) {
			float until;
			// The mate's decisions are kept separately, so the same mob can be judged once by each
			// twin.
			Dictionary<UnityEngine.Object, float> cache = _wave != null && wave == _wave.Mate ? _sweptMate : _swept;
			if (cache.TryGetValue(who, out until)) {
				return until;
			}
			// Misses are not cached, so an object outside the body is checked again next step.
			if (!Inside(wave, at)) {
				return -1f;
			}
			var character = who as Character;
			bool hidden = character != null
				? FinalAscentWeatherApi.Spares(character, Key) || Shelter(character, wave.Dir)
				: FinalAscentWeatherApi.Harmless(Key) || ShelterAt(at, wave.Dir);
			// In twin mode TwinFixed sets _carryFixed, so bots and mobs ride until just past the
			// meeting instead of for the tier's time.
			float seconds = _carryFixed >= 0f ? _carryFixed : CarryNow(Tier());
			until = hidden ? -1f : Time.time + seconds;
			cache[who] = until;
			if (hidden) {
				return until;
			}
			if (character != null) {
				if (character.refs.climbing != null) {
					character.refs.climbing.StopAnyClimbing();
				}
				if (seconds > 0f && PhotonNetwork.InRoom) {
					character.photonView.RPC("RPCA_Fall", RpcTarget.All, seconds, 0f);
				}
			} else {
				var mob = who as Mob;
				// The reference cast skips Unity's null override, because the null check of the
				// reflection handles follows.
				if ((object)mob != null && MobStateField != null && MobStateType != null) {
					MobStateField.SetValue(mob, Enum.ToObject(MobStateType, 0));
				}
			}
			return until;
		}

		/// <summary>
		/// A non-character counts as sheltered only if terrain is within 5 units toward the wave
		/// both 0.3 and 1 unit above its position.
		/// </summary>
		private static bool ShelterAt(Vector3 at, float dir) {
			var back = new Vector3(-dir, 0f, 0f);
			return Blocked(at + Vector3.up * 0.3f, back) && Blocked(at + Vector3.up * 1f, back);
		}

		/// <summary>
		/// Each step closes about 1 − e^(−6·dt) of the gap to the carry velocity: at a 0.02 s step
		/// that is about 11%. A rolled ball-form body is handed to its own Sweep instead of the
		/// ragdoll.
		/// </summary>
		private static void Carry(Character me, float dir) {
			var equilibrium = Swept(dir);
			var draw   = 1f - Mathf.Exp(-6f * Time.fixedDeltaTime);
			FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
			if (ball != null) {
				ball.Sweep(equilibrium, draw, false);
				return;
			}
			foreach (Bodypart part in me.refs.ragdoll.partList) {
				Rigidbody rig = part != null ? part.Rig : null;
				if (rig != null && !rig.isKinematic) {
					rig.linearVelocity = Vector3.Lerp(rig.linearVelocity, equilibrium, draw);
				}
			}
		}

		private static Vector3 Swept(float dir) {
			if (_twinSweep) {
				return TwinSwept(dir);
			}
			return new Vector3(dir * _speed * CarryShare, CarryLift, -CarryAway * FinalAscentDescentRules.UphillZ);
		}

		/// <summary>
		/// A player counts as sheltered only if all three points (centre, head, 0.6 below centre)
		/// have terrain within 5 units toward the wave, and so do both rays turned 25° either side.
		/// Ball-form players are checked 0.9 higher.
		/// </summary>
		private static bool Shelter(Character me, float dir) {
			var back = new Vector3(-dir, 0f, 0f);
			Vector3 ride = FinalAscentBallBody.IsBall(me) ? Vector3.up * CarryShare : Vector3.zero;
			Vector3 center = me.Center + ride;
			Vector3[] cover = {
				center,
				me.Head + ride,
				center + Vector3.down * 0.6f,
			};
			foreach (Vector3 from in cover) {
				if (!Blocked(from, back)) {
					return false;
				}
			}
			return Blocked(center, Quaternion.Euler(0f, ShelterSpread, 0f) * back)
			       && Blocked(center, Quaternion.Euler(0f, -ShelterSpread, 0f) * back);
		}

		private static bool Blocked(Vector3 from, Vector3 toward) {
			return HelperFunctions.LineCheck(from, from + toward * ShelterReach, HelperFunctions.LayerType.TerrainMap,
				0f, QueryTriggerInteraction.Ignore).transform != null;
		}

		/// <summary>
		/// Starts the three looping voices once the rumble time is reached, puts them on the
		/// nearest point of the heard front, and sets volume and low-pass each frame. Once the wave
		/// is over and the volume has fallen to 0, it removes them.
		/// </summary>
		private void Sound() {
			Wave heard = Heard();
			bool muted = FinalAscentWeatherApi.Muted(Key);
			if (_layers.Count == 0 && !muted && heard != null
			    && !heard.Done && Time.time >= _rumbleAt) {
				Voices();
			}
			if (_layers.Count == 0) {
				return;
			}
			Camera eye = Eye();
			Vector3 at = eye != null ? eye.transform.position : _center;
			bool none = heard == null || heard.Done;
			Vector3 source = _layers[0].Voice.transform.position;
			if (!none) {
				// Before the start, size cancels the backward offset FrontX gives for negative
				// time, so the sound waits on the start line.
				float size = Mathf.Max(0f, heard.StartAt - Time.time) * _speed * heard.Dir;
				float z = Mathf.Clamp(at.z, _center.z - HalfWidth, _center.z + HalfWidth);
				source = new Vector3(FrontX(heard, z) + size, Mathf.Min(at.y, _top), z);
				foreach (Layer layer in _layers) {
					layer.Voice.transform.position = source;
				}
			}
			// Volume rises quadratically from the rumble to 0.7 at the start, jumps its target to
			// 1 when the wave moves, and never changes faster than 0.4 per second.
			float rising = none ? 0f : Mathf.Clamp01((Time.time - _rumbleAt) / Mathf.Max(0.1f, heard.StartAt - _rumbleAt));
			float goal   = none || muted ? 0f : Time.time >= heard.StartAt ? 1f : RumbleLoud * rising * rising;
			_loud   = Mathf.MoveTowards(_loud, goal, Time.deltaTime * 0.4f);
			bool under = eye != null && FinalAscentFlood.Covers(at);
			_under    = Mathf.MoveTowards(_under, under ? 1f : 0f, Time.deltaTime * 4f);
			var distance = Vector3.Distance(at, source);
			var near     = Mathf.InverseLerp(MuffleFar, HearNear, distance);
			// With distance mapped to near from 0 (900 units) to 1 (40 units), the cutoff is 500 ×
			// 44^(near²): 500 Hz far away and 22000 Hz close up.
			var closed   = MuffleLow * Mathf.Pow(44f, near * near);
			foreach (Layer layer in _layers) {
				// Own falloff per layer: full volume within Near, then halved at Near + Half. For
				// the waterfall layer at 260 units: 1 / (1 + 220 / 220) = 0.5.
				float direct = 1f / (1f + Mathf.Max(0f, distance - layer.Near) / layer.Half);
				layer.Voice.volume       = _loud * layer.Loud * direct * Mathf.Lerp(1f, UnderLoud, _under);
				layer.Muffle.cutoffFrequency = Under(layer.Open ? closed : 22000f);
			}
			if ((none || muted) && _loud <= 0f) {
				Silence();
			}
		}

		/// <summary>
		/// Blends the cutoff toward 320 Hz on a log scale, so halfway under water turns 22000 Hz
		/// into √(22000 × 320) ≈ 2653 Hz.
		/// </summary>
		private float Under(float cut) {
			return Mathf.Exp(Mathf.Lerp(Mathf.Log(cut), Mathf.Log(UnderCut), _under));
		}

		private void Voices() {
			_loud = 0f;
			Add(Fall, 1f, HearNear, 220f, true);
			// The rumble layer is not "open", so it is never muffled by distance, only when under
			// water.
			Add(Quake, CarryShare, 60f, 380f, false);
			Add(Rush, 0.5f, 20f, 110f, true);
		}

		private void Add(string clipName, float loud, float near, float half, bool open) {
			AudioClip clip = FinalAscentLarder.Sound(clipName);
			if (clip == null) {
				return;
			}
			var host = new GameObject("FA_TsunamiVoice");
			host.transform.SetParent(transform, false);
			var source = host.AddComponent<AudioSource>();
			source.clip = clip;
			source.loop = true;
			source.volume = 0f;
			source.spatialBlend = 1f;
			source.spread = 60f;
			source.rolloffMode = AudioRolloffMode.Custom;
			// The flat custom rolloff leaves all distance falloff to Sound's own volume maths.
			source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
			source.maxDistance = HearFar;
			source.dopplerLevel = 0f;
			source.playOnAwake = false;
			source.outputAudioMixerGroup = FinalAscentLarder.Bus();
			var muffle = host.AddComponent<AudioLowPassFilter>();
			muffle.cutoffFrequency = MuffleLow;
			// Each layer starts at a random point within the first 90% of its clip.
			source.time     = UnityEngine.Random.Range(0f, clip.length * CarryShare);
			source.Play();
			_layers.Add(new Layer { Voice = source, Muffle = muffle, Loud = loud, Open = open, Near = near, Half = half });
		}

		private void Silence() {
			foreach (Layer layer in _layers) {
				if (layer.Voice != null) {
					Destroy(layer.Voice.gameObject);
				}
			}
			_layers.Clear();
		}

		/// <summary>
		/// Forces the camera's depth texture on while a wave mesh is drawn and puts the old setting
		/// back afterwards. FinalAscentFlood's HeldDepth and InheritDepth take part when it has
		/// overridden the same camera. Only the first camera captured is tracked.
		/// </summary>
		private void Depth(bool on) {
			if (on) {
				Camera eye = Eye();
				UniversalAdditionalCameraData data = eye != null ? eye.GetUniversalAdditionalCameraData() : null;
				if (data != null && _depthCam == null) {
					_depthCam = data;
					_depthWas = FinalAscentFlood.HeldDepth(data, out CameraOverrideOption held) ? held : data.requiresDepthOption;
					data.requiresDepthOption = CameraOverrideOption.On;
				}
			} else if (_depthCam != null) {
				if (!FinalAscentFlood.InheritDepth(_depthCam, _depthWas)) {
					_depthCam.requiresDepthOption = _depthWas;
				}
				_depthCam = null;
			}
		}

		/// <summary>
		/// One-shots go through a single non-spatial source made on first use; the pitch applies to
		/// whatever clip plays next.
		/// </summary>
		private void Shot(string clipName, float pitch, float loud) {
			if (FinalAscentWeatherApi.Muted(Key)) {
				return;
			}
			AudioClip clip = FinalAscentLarder.Sound(clipName);
			if (clip == null) {
				return;
			}
			if (_near == null) {
				var host = new GameObject("FA_TsunamiHit");
				host.transform.SetParent(transform, false);
				_near = host.AddComponent<AudioSource>();
				_near.spatialBlend = 0f;
				_near.playOnAwake  = false;
				_near.outputAudioMixerGroup = FinalAscentLarder.Bus();
			}
			_near.pitch = pitch;
			_near.PlayOneShot(clip, loud);
		}

		private void Build(Wave wave) {
			var host = new GameObject("FA_TsunamiWave");
			host.transform.SetParent(transform, false);
			// Meshes are built along +x and turned 180° about y for waves going −x.
			host.transform.rotation = wave.Dir > 0f ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
			host.AddComponent<MeshFilter>().sharedMesh = Shape(wave.Dir);
			Renderer drawn = host.AddComponent<MeshRenderer>();
			// Drawn after the fog spheres.
			wave.Sheet = Sheet();
			wave.Sheet.renderQueue = AfterFog();
			drawn.sharedMaterial = wave.Sheet;
			drawn.shadowCastingMode = ShadowCastingMode.Off;
			wave.Spray = Spray(host);
			// The froth system is shared by both twins and made only once.
			if (_churn == null) {
				_churn = Froth();
			}
			wave.Look = host;
			Depth(true);
		}

		/// <summary>
		/// Builds the wave mesh. A side profile of ten crown and curl points (x forward, y up) is
		/// followed by seven face points down to the ground and two toe points below it. Each point
		/// has a (foam, fullness) pair. The profile is smoothed, then extruded along z.
		/// </summary>
		private Mesh Shape(float dir) {
			float top = _top, bottom = _ground;
			float level = Level();
			float lip = Lip();
			float reach = Reach();
			// Several coefficients here reuse named constants (LipShare, BuildLead, RumbleLoud,
			// UnderLoud, CarryShare) as plain numbers, so changing those constants reshapes the
			// wave. The first five points must stay the same as Upper's crown.
			var spine = new List<Vector2>{
				new Vector2(-35f, level - 3f),
				new Vector2(-19.25f, level + (top - level) * 0.35f),
				new Vector2(-0.8f * lip, top - 0.35f * lip),
				new Vector2(0.4f * lip,  top),
				new Vector2(1.4f * lip,  top - LipShare * lip),
				new Vector2(2.1f * lip,  top - 0.75f * lip),
				new Vector2(2.25f * lip, top - 1.35f * lip),
				new Vector2(1.7f * lip,  top - BuildLead * lip),
				new Vector2(1.05f * lip, top - 1.35f * lip),
				new Vector2(RumbleLoud * lip,  top - 1.9f * lip),
			};
			var fullness = new List<Vector2>{
				new Vector2(0.6f, 0f),
				new Vector2(LipShare, 0f),
				new Vector2(0.35f, 0.5f),
				new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
				new Vector2(CarryShare, CarryShare),
				new Vector2(0.6f, RumbleLoud),
				new Vector2(0.3f, 0.45f),
				new Vector2(0.1f, LipShare),
			};
			float face = top - 2.4f * lip;
			// The face follows x = 0.55·lip + reach·v² with v going down the face, which is the
			// same curve BodyHeight and FaceAt invert.
			for (var step = 1; step <= 7; step++) {
				float v = step / 7f;
				spine.Add(new Vector2(UnderLoud * lip + reach * v * v, face - (face - bottom) * v));
				fullness.Add(new Vector2(FaceFoam * Mathf.Sin(Mathf.PI * Mathf.Clamp01((v - 0.15f) / 0.6f)),
					Mathf.Max(0f, LipShare - v)));
			}
			spine.Add(new Vector2(UnderLoud * lip + reach + 4f, bottom - 10f));
			fullness.Add(new Vector2(0f, 0f));
			spine.Add(new Vector2(UnderLoud * lip + reach, _bottom));
			fullness.Add(new Vector2(0f, 0f));
			Vector2[] points = spine.ToArray();
			Vector2[] to     = fullness.ToArray();
			var along = new List<Vector2>();
			var half  = new List<Vector2>();
			// Catmull-Rom subdivision: five samples per segment, with the end points repeated at
			// the ends. Foam pairs are interpolated linearly alongside.
			for (var i = 0; i < points.Length - 1; i++) {
				Vector2 before = points[Mathf.Max(i - 1, 0)];
				Vector2 start  = points[i];
				Vector2 finish = points[i + 1];
				Vector2 after  = points[Mathf.Min(i + 2, points.Length - 1)];
				for (var k = 0; k < 5; k++) {
					float u = k / 5f;
					var point = 0.5f * ((2f * start)
						+ (-before + finish) * u
						+ (2f * before - 5f * start + 4f * finish - after) * u * u
						+ (-before + 3f * start - 3f * finish + after) * u * u * u);
					along.Add(point);
					half.Add(Vector2.Lerp(to[i], to[i + 1], u));
				}
			}
			along.Add(points[points.Length - 1]);
			half.Add(to[to.Length - 1]);
			// Running arc length along the profile becomes the v texture coordinate.
			var all = new float[along.Count];
			for (var i = 1; i < along.Count; i++) {
				all[i] = all[i - 1] + Vector2.Distance(along[i - 1], along[i]);
			}
			int ring = along.Count;
			var vertex = new Vector3[241 * ring];
			var coord  = new Vector2[vertex.Length];
			var side   = new Vector2[vertex.Length];
			var shade  = new Color[vertex.Length];
			var water  = new List<Vector2>(vertex.Length);
			// 241 rings across the width. Each ring is moved back by ToeAhead, so the toe sits at
			// the object's origin, and by 30·v² toward the edges, matching FrontX's bend.
			for (var i = 0; i <= 240; i++) {
				float z = -HalfWidth + (2f * HalfWidth) * i / 240f;
				float v = z / HalfWidth;
				float sagY = -Crescent * v * v;
				for (var k = 0; k < ring; k++) {
					float depth = Mathf.SmoothStep(0f, 1f, (along[k].y - level) / Mathf.Max(top - level, 1f));
					int at = i * ring + k;
					vertex[at] = new Vector3(along[k].x - ToeAhead() + sagY, along[k].y, z);
					coord[at]  = new Vector2(z, all[k]);
					side[at]   = half[k];
					Color tint = Color.Lerp(Deep, Foam, half[k].x);
					// Colour blends from deep to foam by the foam value; alpha is the point's
					// height share between the flood level and the crest.
					tint.a     = depth;
					shade[at]  = tint;
					// Third UV x rises smoothly from the back of the crown (−19.25) to the crest
					// (0.4·lip).
					water.Add(new Vector2(Mathf.SmoothStep(0f, 1f, (along[k].x + 19.25f) / (19.25f + 0.4f * lip)), 0f));
				}
			}
			// Two triangles per quad between neighbouring rings; all meshes with the same profile
			// length reuse one index array.
			if (_tris == null || _trisRing != ring) {
				_trisRing = ring;
				_tris = new int[240 * (ring - 1) * 6];
				var next = 0;
				for (var step = 0; step < 240; step++) {
					for (var k = 0; k < ring - 1; k++) {
						int m = step * ring + k;
						int n = m + 1, o = m + ring, p = o + 1;
						_tris[next++] = m; _tris[next++] = o; _tris[next++] = n;
						_tris[next++] = n; _tris[next++] = o; _tris[next++] = p;
					}
				}
			}
			var mesh = new Mesh { name = "FA_TsunamiWave" };
			mesh.indexFormat = IndexFormat.UInt32;
			mesh.vertices = vertex;
			mesh.uv       = coord;
			mesh.uv2      = side;
			mesh.colors   = shade;
			mesh.SetUVs(2, water);
			mesh.triangles = _tris;
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			// The bounds grow by 40 on each axis, 20 per side.
			mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.one * 40f);
			return mesh;
		}

		private static int AfterFog() {
			var scene = (int)SceneManager.GetActiveScene().handle;
			var stage = FinalAscentRoom.Stage;
			if (_fogFor == scene && _fogStage == stage) {
				return _fogQueue;
			}
			_fogFor = scene;
			_fogStage = stage;
			_fogQueue = AfterFogNow();
			return _fogQueue;
		}

		/// <summary>
		/// One above the highest fog-sphere material queue, and never below 2999.
		/// </summary>
		private static int AfterFogNow() {
			var after = 2998;
			foreach (FogSphere fog in UnityEngine.Object.FindObjectsByType<FogSphere>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
				Renderer drawn = fog != null ? fog.GetComponent<Renderer>() : null;
				if (drawn != null && drawn.sharedMaterial != null) {
					after = Mathf.Max(after, drawn.sharedMaterial.renderQueue);
				}
			}
			return after + 1;
		}

		/// <summary>
		/// Wave material with the sea textures borrowed and heights set. If the wave shader is
		/// missing, it falls back to a lit material with white tints and black textures.
		/// </summary>
		private Material Sheet() {
			Shader sheet = FinalAscentFlood.WaveShader;
			if (sheet != null) {
				var mat = new Material(sheet) { name = "FA_TsunamiWater" };
				FinalAscentFlood.LendWater(mat, "_Noise", "_SeaNoise");
				FinalAscentFlood.LendWater(mat, "_Noise2", "_SeaNoise1");
				FinalAscentFlood.LendWater(mat, "_Foam", "_Foam");
				mat.SetFloat("_Base", _ground);
				mat.SetFloat("_Top", _top);
				mat.SetFloat("_Half", HalfWidth);
				mat.SetFloat("_SideFade", SideFade);
				mat.SetFloat("_Fade", 0f);
				mat.SetFloat("_Contact", ContactFoam);
				return mat;
			}
			var fallback = new Material(Shader.Find("W/Peak_Standard") ?? Shader.Find("Universal Render Pipeline/Lit"));
			fallback.name = "FA_TsunamiWater";
			foreach (string tint in new[] { "_Tint", "_BaseColor", "_Color1", "_Color21", "_Color3" }) {
				if (fallback.HasProperty(tint)) {
					fallback.SetColor(tint, Color.white);
				}
			}
			foreach (string texture in new[] { "_Texture1", "_Texture2", "_Texture3" }) {
				if (fallback.HasProperty(texture)) {
					fallback.SetTexture(texture, Texture2D.blackTexture);
				}
			}
			return fallback;
		}

		/// <summary>
		/// Puts foam where the wave face meets terrain. For six random z near the camera (kept 65
		/// in from the edges), it steps back from the front and raycasts down. The first step where
		/// the face height minus the ground height changes sign gets a puff, and that sample stops
		/// there.
		/// </summary>
		private void Churn(Wave wave) {
			Camera eye = Eye();
			if (_churn == null || eye == null) {
				return;
			}
			float span = Mathf.Min(HalfWidth - 65f, ChurnSpan);
			float behind = WaterBehind();
			for (var i = 0; i < ChurnSamples; i++) {
				float z = Mathf.Clamp(eye.transform.position.z + UnityEngine.Random.Range(-span, span), _center.z - HalfWidth + 65f, _center.z + HalfWidth - 65f);
				float frontX = FrontX(wave, z);
				float previous = float.NaN;
				for (var k = 0; k <= ChurnSteps; k++) {
					float back = behind * k / ChurnSteps;
					float x    = frontX - wave.Dir * back;
					float line = FaceAt(back);
					RaycastHit hit = HelperFunctions.LineCheck(new Vector3(x, _top + 20f, z),
						new Vector3(x, _bottom, z), HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
					if (hit.transform == null) {
						continue;
					}
					float gap = line - hit.point.y;
					if (!float.IsNaN(previous) && gap > 0f != previous > 0f) {
						Puff(new Vector3(x, Mathf.Min(line, hit.point.y) + 1f, z), wave.Dir);
						break;
					}
					previous = gap;
				}
			}
		}

		/// <summary>
		/// Three particles per puff that move with the wave at 60–95% of its speed.
		/// </summary>
		private void Puff(Vector3 at, float dir) {
			for (var k = 0; k < 3; k++) {
				var emit = new ParticleSystem.EmitParams {
					position  = at + UnityEngine.Random.insideUnitSphere * 3f,
					velocity  = new Vector3(dir * _speed * UnityEngine.Random.Range(0.6f, 0.95f), UnityEngine.Random.Range(2f, 8f), UnityEngine.Random.Range(-3f, 3f)),
					startSize = UnityEngine.Random.Range(6f, 14f),
					startLifetime = UnityEngine.Random.Range(1.2f, 2.4f),
					startColor = new Color(1f, 1f, 1f, UnityEngine.Random.Range(0.6f, CarryShare)),
				};
				_churn.Emit(emit, 1);
			}
		}

		/// <summary>
		/// Shared froth system with zero emission rate, so particles come only from Puff's explicit
		/// Emit calls.
		/// </summary>
		private ParticleSystem Froth() {
			Shader sheet = FinalAscentFlood.SprayShader;
			if (sheet == null) {
				return null;
			}
			var host = new GameObject("FA_TsunamiFroth");
			host.transform.SetParent(transform, false);
			var  table = host.AddComponent<ParticleSystem>();
			table.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			ParticleSystem.MainModule main = table.main;
			main.loop          = true;
			main.playOnAwake   = false;
			main.simulationSpace  = ParticleSystemSimulationSpace.World;
			main.maxParticles  = 3000;
			main.gravityModifier = new ParticleSystem.MinMaxCurve(0.15f);
			ParticleSystem.EmissionModule emission = table.emission;
			emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
			ParticleSystem.LimitVelocityOverLifetimeModule lift = table.limitVelocityOverLifetime;
			lift.enabled  = true;
			lift.dampen   = 0.02f;
			lift.limit    = new ParticleSystem.MinMaxCurve(4f);
			ParticleSystem.ColorOverLifetimeModule fade = table.colorOverLifetime;
			fade.enabled = true;
			var gem2 = new Gradient();
			gem2.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
					new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
			fade.color = new ParticleSystem.MinMaxGradient(gem2);
			ParticleSystem.SizeOverLifetimeModule grow = table.sizeOverLifetime;
			grow.enabled = true;
			grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
			Renderer drawn = host.GetComponent<ParticleSystemRenderer>();
			var mat = new Material(sheet) { name = "FA_TsunamiFroth" };
			FinalAscentFlood.LendWater(mat, "_Noise", "_SeaNoise");
			drawn.sharedMaterial = mat;
			FinalAscentFlood.OverWater(drawn, true);
			table.Play();
			return table;
		}

		/// <summary>
		/// Spray along the crest lip, parented to the wave mesh so it moves with it. Its emission
		/// rate is set each frame by Fade.
		/// </summary>
		private ParticleSystem Spray(GameObject wave) {
			Shader sheet = FinalAscentFlood.SprayShader;
			if (sheet == null) {
				return null;
			}
			float lip = Lip();
			var host = new GameObject("FA_TsunamiSpray");
			host.transform.SetParent(wave.transform, false);
			host.transform.localPosition = new Vector3(CarryShare * lip - ToeAhead(), _top, 0f);
			var  table = host.AddComponent<ParticleSystem>();
			table.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			ParticleSystem.MainModule main = table.main;
			main.loop                 = true;
			main.playOnAwake          = false;
			main.simulationSpace      = ParticleSystemSimulationSpace.World;
			main.maxParticles         = 1500;
			main.startLifetime        = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
			main.startSpeed           = new ParticleSystem.MinMaxCurve(4f, 11f);
			main.startSize            = new ParticleSystem.MinMaxCurve(4f, 11f);
			main.startColor           = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, UnderLoud), new Color(0.85f, 0.95f, 1f, 0.8f));
			main.gravityModifier      = new ParticleSystem.MinMaxCurve(0.35f);
			ParticleSystem.EmissionModule emission = table.emission;
			emission.rateOverTime     = new ParticleSystem.MinMaxCurve(0f);
			ParticleSystem.ShapeModule shape    = table.shape;
			shape.shapeType     = ParticleSystemShapeType.Box;
			shape.scale         = new Vector3(lip, 2f, 640f);
			shape.rotation      = new Vector3(-90f, 0f, 0f);
			ParticleSystem.ColorOverLifetimeModule fade = table.colorOverLifetime;
			fade.enabled = true;
			var gem = new Gradient();
			gem.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
					new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
			fade.color = new ParticleSystem.MinMaxGradient(gem);
			ParticleSystem.SizeOverLifetimeModule grow = table.sizeOverLifetime;
			grow.enabled = true;
			grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));
			Renderer drawn = host.GetComponent<ParticleSystemRenderer>();
			var mat = new Material(sheet) { name = "FA_TsunamiSpray" };
			FinalAscentFlood.LendWater(mat, "_Noise", "_SeaNoise");
			drawn.sharedMaterial = mat;
			FinalAscentFlood.OverWater(drawn, true);
			table.Play();
			return table;
		}

		/// <summary>
		/// Prefers the game's MainCamera component and falls back to Camera.main.
		/// </summary>
		private static Camera Eye() {
			var lens = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
			return lens != null ? lens : Camera.main;
		}

		/// <summary>
		/// Resets the per-launch twin flags. In twin mode the main wave always runs +x and gets a
		/// −x mate with the same timing. The master client publishes "index|began|x|z" as a room
		/// property; other clients start on their own centre and adopt the host's when it arrives.
		/// </summary>
		private void TwinLaunch(Wave wave) {
			_twinSweep = _twinRun;
			_impacted = false;
			_carryFixed = -1f;
			if (!_twinRun) return;
			wave.Dir  = 1f;
			wave.Mate = new Wave { Dir = -1f, StartAt = wave.StartAt, BuildAt = wave.BuildAt };
			_twinK       = _count;
			_twinAdopted = false;
			if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient) {
				var invariant = CultureInfo.InvariantCulture;
				string spot = _twinK.ToString(invariant) + "|"
					+ _began.ToString("R", invariant) + "|"
					+ _center.x.ToString("0.##", invariant) + "|"
					+ _center.z.ToString("0.##", invariant);
				PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { MeetKey, spot } });
				_twinAdopted = true;
			} else {
				TwinAdopt();
			}
			Plugin.Log.LogInfo(string.Format("{0} Twin Wave {1}: meeting at x {2:0} z {3:0}",
				Tag, _twinK + 1, _center.x, _center.z)
				+ string.Format("{0}, crest {1:0}, water {2:0}.",
					_twinAdopted ? "" : " (own centre until the host's arrives)", _top, _water));
		}

		/// <summary>
		/// Accepts the host's point only if it has the same wave index and a _began within 10 s, so
		/// a property left from an earlier wave is ignored. Only x and z are taken; the crest and
		/// water heights stay as this client computed them.
		/// </summary>
		private void TwinAdopt() {
			var anywhere = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
			if (_twinAdopted || anywhere == null || !anywhere.TryGetValue(MeetKey, out object packed) || !(packed is string spot)) {
				return;
			}
			string[] part = spot.Split('|');
			var invariant = CultureInfo.InvariantCulture;
			if (part.Length < 4
			    || !int.TryParse(part[0], NumberStyles.Integer, invariant, out int number)
			    || number != _twinK
			    || !double.TryParse(part[1], NumberStyles.Float, invariant, out double armed)
			    || Math.Abs(armed - _began) > MeetSlack
			    || !float.TryParse(part[2], NumberStyles.Float, invariant, out float x)
			    || !float.TryParse(part[3], NumberStyles.Float, invariant, out float z)) {
				return;
			}
			_center      = new Vector3(x, _center.y, z);
			_twinAdopted = true;
			Plugin.Log.LogInfo(string.Format("{0} Twin Wave {1}: host's meeting point x {2:0} z {3:0}.",
				Tag, number + 1, x, z));
		}

		/// <summary>
		/// Seconds from StartAt until the front is MeetPast beyond the centre. With lip 20 and
		/// reach 50: MeetPast = 0.5 × (61 − 8) = 26.5, so (530 + 26.5) / 32 ≈ 17.4 s.
		/// </summary>
		private float TwinMeetTime() {
			return (Start + MeetPast()) / _speed;
		}

		private float MeetPast() {
			return MeetShare * (ToeAhead() - 0.4f * Lip());
		}

		private float MeetLeft(Wave wave) {
			return wave.StartAt + TwinMeetTime() - Time.time;
		}

		/// <summary>
		/// Max that ignores a NaN side, so the flood sees whichever twin's body is present.
		/// </summary>
		private static float Taller(float a, float b) {
			if (float.IsNaN(a)) {
				return b;
			}
			if (float.IsNaN(b)) {
				return a;
			}
			return Mathf.Max(a, b);
		}

		/// <summary>
		/// Twin carry: full wave speed along x and a gentler lift, with no uphill z push.
		/// </summary>
		private static Vector3 TwinSwept(float dir) {
			return new Vector3(dir * _speed * TwinCarryShare, TwinLift, 0f);
		}

		/// <summary>
		/// In twin mode the voices follow whichever front is nearer the camera along x.
		/// </summary>
		private Wave Heard() {
			Wave wave = _wave;
			Camera eye = wave != null && wave.Mate != null && !wave.Done ? Eye() : null;
			if (eye == null) {
				return wave;
			}
			float at = eye.transform.position.x;
			bool theirs = Mathf.Abs(FrontX(wave, _center.z) - at)
			              <= Mathf.Abs(FrontX(wave.Mate, _center.z) - at);
			return theirs ? wave : wave.Mate;
		}

		private void TwinStep(Wave a) {
			Wave b = a.Mate;
			// Keeps checking for the host's point until 1 s after the start.
			if (!_twinAdopted && Time.time < a.StartAt + 1f) {
				TwinAdopt();
			}
			// The two meshes are built on different frames, and Foresee waits one frame after the
			// second build.
			if (a.Look == null && Time.time >= a.BuildAt) {
				Build(a);
			} else if (a.Look != null && b.Look == null) {
				Build(b);
				a.ForeseeFrame = Time.frameCount + 1;
			}
			if (a.ForeseeFrame > 0 && (Time.frameCount >= a.ForeseeFrame || Time.time >= a.StartAt)) {
				a.ForeseeFrame = 0;
				FinalAscentFlood.Foresee(Level());
			}
			if (Time.time < a.StartAt) {
				Park(a);
				Park(b);
				return;
			}
			if (a.Look == null || b.Look == null) {
				if (a.Look == null) Build(a);
				if (b.Look == null) Build(b);
				FinalAscentFlood.Foresee(Level());
			}
			float fa = FrontX(a, _center.z), fb = FrontX(b, _center.z);
			if (!a.Flooding) {
				a.Flooding = true;
				_ebbAt = 0f;
				FinalAscentFlood.Swell(Level(), FinalAscentFlood.EbbRest(_bottom), 1f,
					fa - FloodFrom(), _center);
				// One flood covers both waves: the curve takes the taller body, and SwellGap keeps
				// the water between the two flood edges.
				FinalAscentFlood.Curve = body => Taller(BodyHeight(a, body), BodyHeight(b, body));
			}
			FinalAscentFlood.SwellGap(fa - FloodFrom(), fb + FloodFrom());
			Roll(a, fa);
			Roll(b, fb);
			FinalAscentFlood.DarkWater();
			// The waves meet once a's front is MeetPast beyond the centre. If that is more than 1
			// s after the scheduled meeting (a late joiner), only the water part runs.
			if (fa - _center.x >= MeetPast()) {
				Meet(a, b, Time.time > a.StartAt + TwinMeetTime() + 1f);
			}
		}

		private void Park(Wave wave) {
			if (wave.Look != null) {
				wave.Look.transform.position = new Vector3(_center.x - wave.Dir * Start, 0f, _center.z);
			}
		}

		private void Roll(Wave wave, float front) {
			wave.Look.transform.position = new Vector3(front, 0f, _center.z);
			if (wave.Sheet != null) {
				wave.Sheet.SetFloat("_Light", FinalAscentFlood.DayLight);
				wave.Sheet.SetFloat("_Clock", Time.time - wave.StartAt);
			}
			Fade(wave, front);
			Churn(wave);
		}

		/// <summary>
		/// Ends both waves, sinks their meshes, and schedules the ebb 6 s after the scheduled
		/// meeting. Unless quiet, it also starts the backwash, the curtain spray and the crash
		/// sound, and hurts a player carried into the meeting.
		/// </summary>
		private void Meet(Wave a, Wave b, bool quiet) {
			a.Done = true;
			b.Done = true;
			FinalAscentFlood.SwellEverywhere();
			FinalAscentFlood.Curve = null;
			Sink(a);
			Sink(b);
			if (_churn != null) {
				Shed(_churn.gameObject, FadeFor);
				_churn = null;
			}
			float left = Mathf.Max(0f, Time.time - a.StartAt - TwinMeetTime());
			_ebbAt = Time.time + Mathf.Max(0.1f, TwinEbbAfter - left);
			_backwashX = _center.x;
			if (quiet) {
				Plugin.Log.LogInfo(string.Format("{0} Twin Wave: crashed {1:0} s ago - water only.", Tag, left));
				return;
			}
			_backwashUntil = Time.time + BackwashFor;
			Curtain();
			Crash();
			Character me = Character.localCharacter;
			if ((Carries(a) || Carries(b))
			    && me != null && me.data != null && !me.data.dead && me.refs != null) {
				Impact(me);
			}
			Plugin.Log.LogInfo(string.Format("{0} Twin Wave: the waves crash at x {1:0} and cancel out; backwash for {2:0} s.",
				Tag, _center.x, BackwashFor));
		}

		/// <summary>
		/// Sinking meshes keep their material so Collapse can fade them.
		/// </summary>
		private void Sink(Wave wave) {
			if (wave.Spray != null) {
				wave.Spray.transform.SetParent(transform, true);
				Shed(wave.Spray.gameObject, FadeFor);
				wave.Spray = null;
			}
			if (wave.Look != null) {
				_sinking.Add(new Sinking { Look = wave.Look, Sheet = wave.Sheet, From = Time.time, StartAt = wave.StartAt });
				wave.Look = null;
			}
		}

		/// <summary>
		/// Over 1.6 s each sunk mesh drops by 0.45 of the wave height, quadratically, and fades;
		/// then it is destroyed. When the list first empties, camera depth is released unless a new
		/// wave is up. The curtain is driven from here as well.
		/// </summary>
		private void Collapse() {
			for (int i = _sinking.Count - 1; i >= 0; i--) {
				Sinking part = _sinking[i];
				float t = Mathf.Clamp01((Time.time - part.From) / CancelFor);
				if (part.Look == null || t >= 1f) {
					Shed(part.Look, 0f);
					_sinking.RemoveAt(i);
					continue;
				}
				Vector3 at = part.Look.transform.position;
				part.Look.transform.position = new Vector3(at.x, -CancelSink * (_top - _ground) * t * t, at.z);
				if (part.Sheet != null) {
					part.Sheet.SetFloat("_Fade", 1f - Mathf.SmoothStep(0f, 1f, t));
					part.Sheet.SetFloat("_Clock", Time.time - part.StartAt);
					part.Sheet.SetFloat("_Light", FinalAscentFlood.DayLight);
				}
			}
			if (_sinking.Count > 0) {
				_sinkingWas = true;
			} else if (_sinkingWas) {
				_sinkingWas = false;
				if (_wave == null || _wave.Done) {
					Depth(false);
				}
			}
			CurtainEmit();
		}

		private void TwinFixed(Wave a) {
			Wave b = a.Mate;
			// Bots and mobs caught by either twin ride until 0.3 s past the meeting, with a 0.5 s
			// minimum.
			_carryFixed = Mathf.Max(0.5f, MeetLeft(a) + 0.3f);
			Creatures(a);
			Creatures(b);
			_carryFixed = -1f;
			Character me = Character.localCharacter;
			if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.ragdoll == null) {
				return;
			}
			// Both waves are checked for contact before either carries, so a player already riding
			// one wave is found by the other.
			Touch(me, a, b);
			Touch(me, b, a);
			Ride(me, a);
			Ride(me, b);
		}

		/// <summary>
		/// Being reached by one wave while carried by the other counts as an impact, and this wave
		/// is marked as not carrying.
		/// </summary>
		private void Touch(Character me, Wave wave, Wave other) {
			if (wave.Decided || !Inside(wave, me.Center)) {
				return;
			}
			wave.Decided = true;
			if (Carries(other)) {
				wave.Sheltered = true;
				Impact(me);
				return;
			}
			wave.Sheltered = FinalAscentWeatherApi.Spares(me, Key) || Shelter(me, wave.Dir);
			if (!wave.Sheltered) {
				TwinHit(me, wave);
			}
		}

		private void Ride(Character me, Wave wave) {
			if (!wave.Decided || wave.Sheltered) {
				return;
			}
			if (Time.time < wave.CarryUntil) {
				Carry(me, wave.Dir);
			} else if (wave.CarryFrom != Vector3.zero) {
				FinalAscentWeatherApi.Deed(Key, 232, Vector3.Distance(me.Center, wave.CarryFrom) * CharacterStats.unitsToMeters);
				wave.CarryFrom = Vector3.zero;
			}
		}

		/// <summary>
		/// Carries until 0.3 s past the meeting (at least 0.5 s), and the fall lasts 2.5 s longer.
		/// With the meeting 8 s away the player rides 8.3 s and falls 10.8 s. The injury comes from
		/// Impact, not from here.
		/// </summary>
		private void TwinHit(Character me, Wave wave) {
			float seconds = Mathf.Max(0.5f, MeetLeft(wave) + 0.3f);
			FinalAscentWeatherApi.Mark(Key, seconds + TwinDown + 4f);
			if (FinalAscentSpikeBoots.Protect(me, AboveFire, Key)) {
				seconds = 0;
			} else {
				if (me.refs.climbing != null) {
					me.refs.climbing.StopAnyClimbing();
				}
				if (me.photonView != null && PhotonNetwork.InRoom) {
					me.photonView.RPC("RPCA_Fall", RpcTarget.All, seconds + TwinDown, 0f);
				}
				if (me.refs.movement != null) {
					me.refs.movement.CapFallDamage(0f, seconds + TwinDown + 4f);
				}
			}
			if (FinalAscentPlace.Current() == Place.Alpine && me.refs.afflictions != null) {
				FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, HitCold[Tier()]);
			}
			wave.CarryUntil = Time.time + seconds;
			wave.CarryFrom  = me.Center;
			Shot(Boom, 0.6f, 1f);
			Plugin.Log.LogInfo(string.Format("{0} Twin Wave: caught by the {1} wave, carried {2:0.0} s.",
				Tag, wave.Dir > 0f ? "+X" : "-X", seconds));
		}

		/// <summary>
		/// Once per launch: both carries stop now, and the player takes 1.2 injury and falls for
		/// 2.5 s.
		/// </summary>
		private void Impact(Character me) {
			if (_impacted) {
				return;
			}
			_impacted = true;
			Wave a = _wave;
			if (a != null) {
				a.CarryUntil = Mathf.Min(a.CarryUntil, Time.time);
				if (a.Mate != null) {
					a.Mate.CarryUntil = Mathf.Min(a.Mate.CarryUntil, Time.time);
				}
			}
			FinalAscentWeatherApi.Mark(Key, TwinDown + 4f);
			if (me.refs.afflictions != null) {
				FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, TwinInjury);
			}
			if (me.photonView != null && PhotonNetwork.InRoom) {
				me.photonView.RPC("RPCA_Fall", RpcTarget.All, TwinDown, 0f);
			}
			if (me.refs.movement != null) {
				me.refs.movement.CapFallDamage(0f, TwinDown + 4f);
			}
			Shot(Boom, 0.45f, 1f);
			Plugin.Log.LogInfo(string.Format("{0} Twin Wave: carried into the other wave - injury {1:0.##}.", Tag, TwinInjury));
		}

		/// <summary>
		/// For 7 s after a crash, pulls the local player in flood water away from the crash line
		/// along x. Only x velocity changes, and the speed fades linearly from 7: with 3.5 s left
		/// it is 3.5 u/s.
		/// </summary>
		private void Backwash() {
			if (Time.time >= _backwashUntil) {
				return;
			}
			Character me = Character.localCharacter;
			if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.ragdoll == null
			    || !FinalAscentFlood.Covers(me.Center) || FinalAscentWeatherApi.Spares(me, Key) || FinalAscentBallBody.IsBall(me)) {
				return;
			}
			float left = Mathf.Clamp01((_backwashUntil - Time.time) / BackwashFor);
			var come = (me.Center.x >= _backwashX ? 1f : -1f) * BackwashSpeed * left;
			var eased  = 1f - Mathf.Exp(-BackwashCatch * Time.fixedDeltaTime);
			foreach (Bodypart part in me.refs.ragdoll.partList) {
				Rigidbody rig = part != null ? part.Rig : null;
				if (rig == null || rig.isKinematic) {
					continue;
				}
				Vector3 v = rig.linearVelocity;
				v.x = Mathf.Lerp(v.x, come, eased);
				rig.linearVelocity = v;
			}
		}

		/// <summary>
		/// Replaces any earlier curtain. The object is destroyed 7 s after emission stops, which
		/// outlasts the longest particle life of 5.5 s.
		/// </summary>
		private void Curtain() {
			Shader sheet = FinalAscentFlood.SprayShader;
			if (sheet == null) {
				return;
			}
			if (_curtain != null) {
				Shed(_curtain.gameObject, 0f);
			}
			var host = new GameObject("FA_TsunamiCurtain");
			host.transform.SetParent(transform, false);
			var  table = host.AddComponent<ParticleSystem>();
			table.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			ParticleSystem.MainModule main = table.main;
			main.loop           = true;
			main.playOnAwake    = false;
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.maxParticles   = 3000;
			main.gravityModifier = new ParticleSystem.MinMaxCurve(1f);
			ParticleSystem.EmissionModule emission = table.emission;
			emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
			ParticleSystem.ColorOverLifetimeModule fade = table.colorOverLifetime;
			fade.enabled = true;
			var gem = new Gradient();
			gem.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
					new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(RumbleLoud, 0.6f), new GradientAlphaKey(0f, 1f) });
			fade.color = new ParticleSystem.MinMaxGradient(gem);
			ParticleSystem.SizeOverLifetimeModule grow = table.sizeOverLifetime;
			grow.enabled = true;
			grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2f));
			Renderer drawn = host.GetComponent<ParticleSystemRenderer>();
			var mat = new Material(sheet) { name = "FA_TsunamiCurtain" };
			FinalAscentFlood.LendWater(mat, "_Noise", "_SeaNoise");
			drawn.sharedMaterial = mat;
			FinalAscentFlood.OverWater(drawn, true);
			table.Play();
			_curtain = table;
			_curtainX = _center.x;
			_curtainUntil = Time.time + CurtainFor;
			Shed(host, CurtainFor + 7f);
		}

		/// <summary>
		/// About 900 particles per second, dropping to 40% of that as the curtain ends. 70% go
		/// within 120 of the camera's z and the rest anywhere in the width. Launch speed √(2g ·
		/// span · 0.6..2) sends them to 0.6–2× the span: with span 50 the base is about 31 u/s.
		/// </summary>
		private void CurtainEmit() {
			if (_curtain == null || Time.time >= _curtainUntil) {
				return;
			}
			Camera eye = Eye();
			float against = HalfWidth - 65f;
			float check = Mathf.Clamp(eye != null ? eye.transform.position.z : _center.z, _center.z - against, _center.z + against);
			float fade  = Mathf.Clamp01((_curtainUntil - Time.time) / CurtainFor);
			int near = Mathf.CeilToInt(CurtainRate * Time.deltaTime * (0.4f + 0.6f * fade));
			float foot = Mathf.Max(Level(), _ground);
			float span = Mathf.Max(_top - foot, 20f);
			for (int i = 0; i < near; i++) {
				float at = UnityEngine.Random.value < RumbleLoud
					? check + UnityEngine.Random.Range(-CurtainNear, CurtainNear)
					: _center.z + UnityEngine.Random.Range(-against, against);
				at = Mathf.Clamp(at, _center.z - against, _center.z + against);
				float rise = Mathf.Sqrt(2f * 9.81f * span * UnityEngine.Random.Range(0.6f, 2f));
				var emit = new ParticleSystem.EmitParams {
					position  = new Vector3(_curtainX + UnityEngine.Random.Range(-12f, 12f), foot + UnityEngine.Random.Range(0f, span * 0.5f), at),
					velocity  = new Vector3(UnityEngine.Random.Range(-5f, 5f), rise, UnityEngine.Random.Range(-3f, 3f)),
					startSize = UnityEngine.Random.Range(8f, 20f),
					startLifetime = UnityEngine.Random.Range(3f, 5.5f),
					startColor = new Color(1f, 1f, 1f, UnityEngine.Random.Range(UnderLoud, CarryShare)),
				};
				_curtain.Emit(emit, 1);
			}
		}

		/// <summary>
		/// Plays the crash on the centre line at the z nearest the camera, at half pitch so it
		/// lasts twice as long; the object goes 1 s after that.
		/// </summary>
		private void Crash() {
			if (FinalAscentWeatherApi.Muted(Key)) {
				return;
			}
			AudioClip clip = FinalAscentLarder.Sound(Boom);
			if (clip == null) {
				return;
			}
			Camera eye = Eye();
			Vector3 at = eye != null ? eye.transform.position : _center;
			float near = Mathf.Clamp(at.z, _center.z - HalfWidth, _center.z + HalfWidth);
			var host = new GameObject("FA_TsunamiCrash");
			host.transform.SetParent(transform, false);
			host.transform.position = new Vector3(_center.x, Mathf.Min(at.y, _top), near);
			var  source = host.AddComponent<AudioSource>();
			source.spatialBlend = 1f;
			source.rolloffMode = AudioRolloffMode.Logarithmic;
			source.minDistance = CrashNear;
			source.maxDistance = HearFar;
			source.dopplerLevel = 0f;
			source.playOnAwake = false;
			source.pitch = 0.5f;
			source.outputAudioMixerGroup = FinalAscentLarder.Bus();
			source.PlayOneShot(clip, 1f);
			Destroy(host, clip.length / 0.5f + 1f);
		}

		/// <summary>
		/// Drops the mate mesh, sinking meshes, curtain and backwash. The main wave mesh is left to
		/// Clean.
		/// </summary>
		private void TwinClean() {
			if (_wave != null && _wave.Mate != null && _wave.Mate.Look != null) {
				Shed(_wave.Mate.Look, 0f);
				_wave.Mate.Look = null;
			}
			foreach (Sinking part in _sinking) {
				Shed(part.Look, 0f);
			}
			_sinking.Clear();
			if (_curtain != null) {
				Shed(_curtain.gameObject, 0f);
				_curtain = null;
			}
			_backwashUntil = 0f;
		}

		/// <summary>
		/// State of one wall of water. Inside eases between 0 and 1 as the camera enters the water.
		/// Decided and Sheltered hold the once-per-wave judgment of the local player. A zero
		/// CarryFrom means no distance is left to report, and a zero ForeseeFrame means no Foresee
		/// is pending.
		/// </summary>
		private sealed class Wave {
			internal float Dir;
			internal float StartAt;
			internal float BuildAt;
			internal bool Flooding;
			internal GameObject Look;
			internal Material Sheet;
			internal ParticleSystem Spray;
			internal float Inside;
			internal bool Decided;
			internal bool Sheltered;
			internal float CarryUntil;
			internal Vector3 CarryFrom;
			internal bool Done;
			internal Wave Mate;
			internal int ForeseeFrame;
		}

		/// <summary>
		/// Slow ripple of the wave body from sums of sines in sideways position and time. Heave
		/// bobs the crown by up to about ±10.8. Shove moves the face along x: lean at the top,
		/// surge and peaky tongues toward the foot.
		/// </summary>
		private struct Motion {
			private const float Heaves   = 9f;
			private const float Surge    = 12f;
			private const float Tongue   = 18f;
			private readonly float _lean, _surge, _tongue;
			internal readonly float Heave;
			internal Motion(float x, float t) {
				Heave = (Mathf.Sin(x * 0.011f + t * 0.35f) * 0.55f
				         + Mathf.Sin(x * 0.027f - t * 0.52f + 1.7f) * 0.30f
				         + Mathf.Sin(x * 0.006f + t * 0.21f + 4.1f) * 0.35f) * Heaves;
				_lean   = (Mathf.Sin(x * 0.009f - t * 0.29f + 2.3f) * 0.55f
				           + Mathf.Sin(x * 0.023f + t * 0.47f) * 0.30f) * Heaves * 0.8f;
				_surge   = (Mathf.Sin(x * 0.017f + t * 0.45f) * 0.5f
				           + Mathf.Sin(x * 0.041f - t * 0.60f + 0.8f) * 0.3f
				           + Mathf.Sin(x * 0.008f - t * 0.25f + 3.3f) * 0.4f) * Surge;
				_tongue  = (Peak(x * 0.013f + t * 0.35f, 4f)
				           + Peak(x * 0.031f - t * 0.50f + 2f, 6f) * 0.8f
				           + Peak(x * 0.071f + t * 0.7f + 4.4f, 8f) * 0.5f) * Tongue;
			}
			/// <summary>
			/// Maps a sine to 0..1 and raises it to a power, leaving narrow bumps.
			/// </summary>
			private static float Peak(float phase, float sharp) {
				return Mathf.Pow(Mathf.Clamp01(Mathf.Sin(phase) * 0.5f + 0.5f), sharp);
			}
			internal float Shove(float up) {
				var n = 1f - up;
				return _lean * up + _surge * n + _tongue * n * n;
			}
		}

		/// <summary>
		/// One looping voice. Loud is its share of the volume, Open lets distance muffle it, and
		/// Near and Half set its falloff in Sound.
		/// </summary>
		private sealed class Layer {
			internal AudioSource      Voice;
			internal AudioLowPassFilter Muffle;
			internal float Loud;
			internal bool  Open;
			internal float Near;
			internal float Half;
		}

		/// <summary>
		/// A twin mesh being sunk by Collapse, with the time it started sinking and its wave's
		/// StartAt for the shader clock.
		/// </summary>
		private struct Sinking {
			internal GameObject Look;
			internal Material   Sheet;
			internal float      From;
			internal float      StartAt;
		}
	}
}
