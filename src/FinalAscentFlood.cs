/*
 * Declares the compile-time tuning values and the runtime state of a sealed Unity MonoBehaviour.
 * The constants are floats, ints, bytes, strings and doubles. The fields hold URP volume
 * overrides, camera data, particle systems, audio sources with low-pass filters, meshes,
 * materials, a GPU buffer and TextMeshPro and UI elements. Members sit in groups that share a name
 * prefix, usually with the constants of a group placed before its fields. Nothing here runs any
 * statement, so every field starts at its C# default of false, zero, null or a zero vector until
 * something assigns it. Static fields hold one value that every instance shares and that outlives
 * any single component, while instance fields belong to one component.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace TrueFinalAscent;

internal sealed partial class FinalAscentFlood : MonoBehaviour
{
	/// <summary>
	/// Const values are copied into each expression that uses them when the assembly compiles.
	/// Changing one therefore takes a rebuild, and none of them can be set from the Inspector or
	/// changed while the game runs. DelugeAbove (200) sits 57 above DelugeFloor (143).
	/// </summary>
	private const float DelugeAbove = 200f;
	private const float DelugeRise = 0.8f;
	private const float DelugeLookEase = 2f;
	private const float DelugeFlat = 10f;
	private const float DelugeFloor = 143f;
	private const float DelugeMurkSpan = 100f;
	/// <summary>
	/// DelugeColdAmount divided by DelugeColdEvery gives 0.04 / 4 = 0.01. NightChill over
	/// NightChillEvery gives the same ratio (0.03 / 3), and NightChill over NightDeepEvery gives
	/// 0.03 / 1.5 = 0.02.
	/// </summary>
	private const float DelugeColdAmount = 0.04f;
	private const float DelugeColdEvery = 4f;
	private const float DelugeWarmRate = 0.03f;
	private const float DelugeWarmStep = 0.5f;
	private const float DelugeWarmScan = 0.5f;
	private const float CuddleReach = 2f;
	private const float LuggageReach = 3f;
	private const float FireReach = 6f;
	private const float LampReach = 3f;
	private const float VeilNear = 80f;
	private const float VeilFade = 20f;
	private const float VeilDetail = 35f;
	/// <summary>
	/// VeilMost (12) and VeilProps (256) are ints, so they can size arrays or bound loops without a
	/// cast.
	/// </summary>
	private const int VeilMost = 12;
	private const float VeilPlume = 1.6f;
	private const float VeilWisp = 0.9f;
	private const float VeilHalo = 0.8f;
	private const float VeilHaloSize = 2.6f;
	private const int VeilProps = 256;
	/// <summary>
	/// At 100000 the spacing between neighbouring float values is 1/128, about 0.0078, so a float
	/// this large keeps less than a hundredth of resolution.
	/// </summary>
	private const float DelugeBandFar = 100000f;
	/// <summary>
	/// These fields start at C# defaults: each bool is false, each float is 0 and both Campfire
	/// references are null.
	/// </summary>
	private bool _deluge;
	private float _delugeLook;
	private bool _dMurk;
	private float _dCold;
	private float _dWarmAt;
	private float _dScanAt;
	private bool _dWarm;
	private float _dVeilAt;
	/// <summary>
	/// Holding a Unity object in a field does not keep it alive in the scene. Once Unity destroys
	/// it, Unity's overloaded equality makes the leftover reference compare equal to null.
	/// </summary>
	private Campfire _keepFire;
	private Campfire _keptFire;
	private bool _keepSeeded;
	private bool _driven;
	private float _drivenLevel;

	private const float PocketRoofMin = 4f;

	private const float PocketBlendMin = 2f;

	/// <summary>
	/// This constant is internal, so other types in the assembly can use this one definition
	/// instead of their own copies of the text.
	/// </summary>
	internal const string AnglerKey = "FAang";

	private const float AnglerDrawNear = 70f;

	private const float AnglerReadEvery = 1f;

	private const float AnglerRegrow = 3f;

	private const float AnglerBackClear = 12f;

	private const float AnglerFleeLong = 16f;

	private const float AnglerFleeDrop = 3f;

	private const float AnglerFrontFor = 60f;

	private float _anglerReadAt;

	/// <summary>
	/// Because both fields are static, every instance shares one room string and one hash, and they
	/// survive when an instance is destroyed. They start as null and 0, and a computed hash can
	/// itself be 0, so a 0 here does not show that nothing was stored.
	/// </summary>
	private static string _anglerSentRoom;

	private static int _anglerSentHash;

	private Material _anglerLook;

	private FinalAscentAnglerLook.Batch _anglerBatch;

	private Mesh _anglerGlow;

	private AudioSource _anglerVoice;

	private int _anglerBites;

	/// <summary>
	/// The three static flags are shared by every instance and keep their value after a component
	/// is destroyed; each starts false.
	/// </summary>
	private static bool _anglerAskBite;

	private static bool _anglerAskFront;

	private static bool _anglerAskReset;

	/// <summary>
	/// BlueCheckNear (340) is larger than BlueNearUnder plus BlueFadeBand (140 + 25 = 165), and the
	/// under value (140) is larger than the above value (120).
	/// </summary>
	private const float BlueNearAbove = 120f;

	private const float BlueNearUnder = 140f;

	private const float BlueFadeBand = 25f;

	private const float BlueCheckNear = 340f;

	/// <summary>
	/// Each Day value here is lower than its Night partner: glow 0.8 against 1, halo 0.3 against
	/// 0.85. The Jelly pairs (0.45 against 0.9, 0.16 against 0.6) and the Cucumber pairs (0.25
	/// against 0.85, 0.1 against 0.55) follow the same order.
	/// </summary>
	private const float BlueGlowDay = 0.8f;

	private const float BlueGlowNight = 1f;

	private const float BlueHaloDay = 0.3f;

	private const float BlueHaloNight = 0.85f;

	private const float BlueHaloWide = 3.5f;

	private const float BlueHaloClear = 1.6f;

	private const float BlueHaloNear = 90f;

	private const float SeaStingVolume = 0.9f;

	private Material _blueLook;

	private FinalAscentFireJellyLook.Batch _blueBatch;

	private Mesh _blueHalo;

	/// <summary>
	/// A Vector2 and a float both start at zero, so until assigned _blueLureAt is the origin and
	/// _blueLureUntil is 0.
	/// </summary>
	private Vector2 _blueLureAt;

	private float _blueLureUntil;

	private const int BodyMost = 4;

	private const int BodySegs = 11;

	private const float BodyReach = 25f;

	private const float BodyEase = 1.5f;

	/// <summary>
	/// 28.25 is exactly representable as a binary float. So are BuoyDepth (0.3125 = 5/16),
	/// BuoyClear (0.25), PondStep (0.625) and TideTopSpeed (0.9375), so these carry no rounding
	/// error. BuoyAxis (-0.0925) is not exact.
	/// </summary>
	private const float BuoyFogOffset = 28.25f;

	private const float BuoyEdgeInset = 7f;

	/// <summary>
	/// ProbeOver (3) and ProbeUnder (12) add up to 15.
	/// </summary>
	private const float ProbeOver = 3f;

	private const float ProbeUnder = 12f;

	private const float BuoyRestBlend = 0.25f;

	/// <summary>
	/// MarkTipMin (70) is below MarkTipMax (85), leaving a span of 15.
	/// </summary>
	private const float MarkTipMin = 70f;

	private const float MarkTipMax = 85f;

	private const float FloatRestYaw = 4f;

	private const float BuoyStep = 2f;

	private const int BuoyMarkEvery = 8;

	private const int BuoyMinRun = 4;

	private const float BuoyDepth = 0.3125f;

	private const float BuoyClear = 0.25f;

	private const float BuoyNear = 160f;

	private const float BuoyMarkNear = 320f;

	/// <summary>
	/// BuoyProbesPerFrame is an int and fits a loop count directly. At 200 it is far above
	/// DeepProbesPerFrame (6), CritterChecksPerFrame (3) and FishChecksPerFrame (2).
	/// </summary>
	private const int BuoyProbesPerFrame = 200;

	private const float BuoyPitchMax = 12f;

	private const float BuoyRock = 5f;

	private const float BuoyYaw = 3f;

	/// <summary>
	/// FloatHalfLength doubled gives 0.56, beside FloatRadius 0.22 and MarkRadius 0.42.
	/// </summary>
	private const float FloatHalfLength = 0.28f;

	private const float FloatRadius = 0.22f;

	private const float MarkRadius = 0.42f;

	private const float MastTop = 1.22f;

	private const float TopBall = 0.14f;

	private const float RopeRadius = 0.03f;

	/// <summary>
	/// BuoyNone is 0, the value held by every element of a newly allocated byte array, so new byte
	/// storage reads as BuoyNone without being filled. The five codes, 0 to 4, are distinct and
	/// contiguous.
	/// </summary>
	private const byte BuoyNone = 0;

	private const byte BuoyRed = 1;

	private const byte BuoyWhite = 2;

	private const byte BuoyMark = 3;

	private const byte BuoyMarkEnd = 4;

	/// <summary>
	/// CellRed to CellRope use the indices 0 to 3, which exactly covers PaletteSize (4). An array
	/// of that length therefore has one slot per cell constant and no spare slot.
	/// </summary>
	private const int PaletteSize = 4;

	private const int CellRed = 0;

	private const int CellWhite = 1;

	private const int CellYellow = 2;

	private const int CellRope = 3;

	private FinalAscentShoreFlat.Layout _buoyLay;

	private float _buoyFloor;

	/// <summary>
	/// A Vector3 cannot be null, so an unset _buoyOrigin of (0, 0, 0) looks the same as a real
	/// origin there unless a separate flag records which it is.
	/// </summary>
	private Vector3 _buoyOrigin;

	private int _buoyProbed;

	private bool _buoyReady;

	private int _buoyRays;

	/// <summary>
	/// The mesh array and the material are static, so every instance shares them and they stay
	/// referenced after any instance is destroyed. The array is null until allocated.
	/// </summary>
	private static Mesh[] _buoyMeshes;

	private static Material _buoyLook;

	/// <summary>
	/// RenderParams is a struct, so these static fields hold values. Copying one into a local gives
	/// an independent copy, and edits to that copy do not reach the field.
	/// </summary>
	private static RenderParams _buoyDraw;

	private static RenderParams _buoyDrawFar;

	private static float _buoyKitRetry;

	private const float BuoyReach = 4f;

	private const float BuoyTurn = 0.25f;

	private const float BuoyShadow = 200f;

	private const float BuoyShadowNear = 50f;

	/// <summary>
	/// Both static vectors start at (0, 0, 0). For a zero vector, Unity's normalized returns a zero
	/// vector rather than failing.
	/// </summary>
	private static Vector3 _buoySun;

	private static Vector3 _buoyMoon;

	/// <summary>
	/// BeamQueue plus BeamQueueSpan is 3490. That is below GlowQueue (3500) and above OnWaterQueue
	/// (3455).
	/// </summary>
	private const int BeamQueue = 3460;

	private const int BeamQueueSpan = 30;

	private const string BeamPart = "AmuletGlow";

	private const string StatueRoot = "AmuletSpawner";

	/// <summary>
	/// BeamRetry (5) multiplied by BeamTries (6) is 30.
	/// </summary>
	private const float BeamRetry = 5f;

	private const int BeamTries = 6;

	private float _beamNext;

	private int _beamTried;

	private bool _beamDone;

	private const float BuoyAxis = -0.0925f;
	/// <summary>
	/// CanyonMoteNear (30) plus CanyonMoteFade (15) is 45. CanyonMoteShallow (20) is below
	/// CanyonMoteDeep (35).
	/// </summary>
	private const float CanyonMoteNear = 30f;
	private const float CanyonMoteFade = 15f;
	private const float CanyonMoteShallow = 20f;
	private const float CanyonMoteDeep = 35f;
	private const float CanyonLookIn = 0f;
	private const float CanyonLookOut = 20f;
	private const float CanyonDimNear = 60f;
	private const float CanyonBubbleNear = 100f;
	/// <summary>
	/// These are internal static and mutable: other types in the assembly can read and write them,
	/// one value serves every instance, and they start at 0 and false.
	/// </summary>
	internal static int CanyonDarkMode;
	internal static int CanyonTintMode;
	internal static bool CanyonFogOld;
	private float _cNear;
	private FinalAscentShoreFlat.Canyon _tintFor;

	private FinalAscentShoreFlat.CanyonTintBand _tintBand;

	private bool _cOn;

	private FinalAscentShoreFlat.Layout _cLay;

	private Vector3 _cOrigin;

	private Vector3 _cCam;

	private float _cDepth;

	/// <summary>
	/// These fields are static, unlike the instance _c fields above, so all instances share one
	/// flag, one origin and one canyon value.
	/// </summary>
	private static bool _deepOn;

	private static Vector3 _deepOrigin;

	private static FinalAscentShoreFlat.Canyon _deepCanyon;

	/// <summary>
	/// A Color cannot be null, so _bubbleBase and _moteBase start as all zeros, transparent black.
	/// An unset base looks the same as a real transparent black unless the matching Set flag, which
	/// starts false, is checked.
	/// </summary>
	private Color _bubbleBase;

	private bool _bubbleBaseSet;

	private bool _bubblesTinted;

	private bool _cBubbleNear;

	/// <summary>
	/// The buffer is null until allocated. ParticleSystem.GetParticles copies at most as many
	/// particles as the array holds, so a buffer shorter than the live count leaves the remaining
	/// particles out.
	/// </summary>
	private ParticleSystem.Particle[] _bubbleBuf;

	private Color _moteBase;

	private bool _moteBaseSet;

	private bool _canyonOldBundle;

	internal const string BladderProp = "FAbld";

	private const float BladderSwayNear = 70f;

	private const float GiantBubbleSee = 150f;

	private const float LeakSee = 70f;

	private const float BladderReadEvery = 0.5f;

	private const float LeakEvery = 0.35f;

	private const float BellLeakChance = 0.3f;

	private const float BurstFresh = 0.5f;

	private const string PlopSound = "Au_Bubble2";

	/// <summary>
	/// This is the same shared static pairing as the angler room and hash, starting at null and 0.
	/// </summary>
	private static string _bladderSentRoom;

	private static int _bladderSentHash;

	private float _bladderReadAt;

	private ParticleSystem _giantBubbles;

	/// <summary>
	/// The counter is 64-bit. Even if it grew 60 times a second, it would take about 4.9 billion
	/// years to overflow.
	/// </summary>
	private long _bubbleCycle;

	private float _leakAt;

	private float _fizzAt;

	private Vector3 _testBubbleFrom;

	private bool _testBubbleWant;

	/// <summary>
	/// The two arrays are null until allocated. _oxyVoice starts at 0, the first index of whatever
	/// array is assigned.
	/// </summary>
	private AudioSource[] _oxyVoices;

	private float[] _oxyVoiceEnd;

	private int _oxyVoice;

	private const int CanyonSpringLit = 4;

	private const float CanyonSpringNear = 70f;

	private const float CanyonSpringBubbleNear = 80f;

	private const float CanyonSpringBurst = 22f;

	private const float CanyonSpringGlowNear = 150f;

	private const float CanyonSpringGlowFade = 25f;

	private const float CanyonSpringDetailNear = 60f;

	/// <summary>
	/// SpringFogShare (0.35) is internal, so other types in the assembly can read it.
	/// </summary>
	internal const float SpringFogShare = 0.35f;

	private const float SpringBeaconGlow = 1.5f;

	private const float SpringBeaconSize = 1.7f;

	/// <summary>
	/// SpringBeaconUp (-0.6) and SpringHaloUp (-0.9) are negative, while SpringPlumeHigh (12) and
	/// SpringWispHigh (5) are positive.
	/// </summary>
	private const float SpringBeaconUp = -0.6f;

	private const float SpringHaloGlow = 0.55f;

	private const float SpringHaloSize = 6f;

	private const float SpringHaloUp = -0.9f;

	private const float SpringRimGlow = 1.6f;

	private const float SpringPlumeGlow = 1.1f;

	private const float SpringPlumeWide = 3.4f;

	private const float SpringPlumeHigh = 12f;

	private const float SpringPlumeSharp = 7f;

	private const float SpringWispGlow = 0.5f;

	private const float SpringWispWide = 1.3f;

	private const float SpringWispHigh = 5f;

	private const float SpringPuffShare = 0.5f;

	private const float SpringPuffRise = 1.9f;

	private const float SpringPuffPop = 0.5f;

	private const float SpringPuffSwell = 0.25f;

	private const float SpringPuffSee = 120f;

	private const float SpringPuffLight = 0.6f;

	/// <summary>
	/// _cpPuffCount starts at 0. _cpPuffs and the three glow, wisp and plume materials start null.
	/// </summary>
	private int _cpPuffCount;

	private float _cpPopSweep;

	private ParticleSystem _cpPuffs;

	private Material _cpGlowLook;

	private Material _cpWispLook;

	private Material _cpPlumeLook;

	private bool _cpWispOff;

	private Mesh _cpWisp;

	private const float CanyonBoneSink = 3f;
	/// <summary>
	/// CanyonSinkEvery and CanyonWarmStep are both 0.5, the same as DelugeWarmStep and
	/// DelugeWarmScan.
	/// </summary>
	private const float CanyonSinkEvery = 0.5f;
	private const float CanyonWarmStep = 0.5f;
	private FinalAscentShoreFlat.Layout _cpLay;
	private Vector3 _cpOrigin;
	private bool _cpHas;
	private float _cpRecheck;
	private float _cpCold;
	private float _cpWarmAt;
	private bool _cpDeep;
	private bool _cpWarm;
	private int _cpTicks;
	private float _cpLightsAt;
	private int _cpLitCount;
	private Mesh _cpGlow;
	private float _cpSinkAt;
	private float _cpSinkFarAt;

	private const float CanyonSinkNear = 120f;

	private const float CanyonSinkFar = 2f;

	private bool _cpScanFull;

	private string _cpLogWhy;

	/// <summary>
	/// This static flag is shared by all instances and starts false.
	/// </summary>
	private static bool _cpAskCold;

	/// <summary>
	/// CanyonDeepMuffled (260) and CanyonDeepHumCutoff (200) are below HumCutoff (500) and Muffled
	/// (700). The AudioLowPassFilter type used by the filter fields here accepts cutoff frequencies
	/// from 10 to 22000 Hz.
	/// </summary>
	private const float CanyonDeepMuffled = 260f;

	private const float CanyonDeepHumCutoff = 200f;

	private const float CanyonDeepHumLoud = 0.45f;

	private const string NadirBedPath = "Beach/Beach_Segment/NadirAmbience";
	private const string NadirBedClip = "ambience-nadir";
	/// <summary>
	/// NadirBedLoud (0.18) is 30% of NadirBedFull (0.6). NadirBedHumKeep is 0, so it turns anything
	/// it multiplies into zero.
	/// </summary>
	private const float NadirBedLoud = 0.18f;
	private const float NadirBedFull = 0.6f;
	private const float NadirBedHumKeep = 0f;
	internal static int CanyonBedMode;
	private AudioSource _cBed;
	private AudioLowPassFilter _cBedDull;
	private bool _nadirSought;
	private AudioClip _nadirClip;
	/// <summary>
	/// The type is written with its full namespace because UnityEngine.Audio is not imported in
	/// this file.
	/// </summary>
	private UnityEngine.Audio.AudioMixerGroup _nadirGroup;
	private AudioSource _nadirFrom;
	private float _nadirOwnVolume;

	private const float HissLoud = 0.2f;

	private const float HissHighPass = 900f;

	private const float HissNear = 30f;

	private const float HissSurface = 4f;

	/// <summary>
	/// Each Creak pair keeps its low value below its high one: pitch 0.32 to 0.5 and pause 4 to 11.
	/// </summary>
	private const float CreakPitchLow = 0.32f;

	private const float CreakPitchHigh = 0.5f;

	private const float CreakPauseLow = 4f;

	private const float CreakPauseHigh = 11f;

	private const float CreakNear = 25f;

	private const float CreakLoud = 0.55f;

	private const float CanyonSoundEase = 0.5f;

	private AudioSource _cHiss;

	private AudioLowPassFilter _cHissDull;

	private AudioSource _cCreak;

	private AudioLowPassFilter _cCreakDull;

	private float _cCreakAt;

	/// <summary>
	/// DeepNear (45) plus DeepFade (10) is 55, which is still below DeepGlowNear (80).
	/// </summary>
	private const float DeepNear = 45f;

	private const float DeepGlowNear = 80f;

	private const float DeepFade = 10f;

	private const int DeepProbesPerFrame = 6;

	private const float DeepProbeStep = 0.5f;

	/// <summary>
	/// DeepHideCalm (3) is 20 times DeepHideIn (0.15) and twice DeepHideOut (1.5).
	/// </summary>
	private const float DeepHideIn = 0.15f;

	private const float DeepHideCalm = 3f;

	private const float DeepHideOut = 1.5f;

	private const float DeepGlowLow = 0.55f;

	private const float DeepGlowHigh = 1f;

	private const float DeepGlowEmit = 0.85f;

	private const float DeepHaloRadius = 0.85f;

	private const float DeepHaloStrength = 0.55f;

	private const int DeepHalosMost = 12;

	/// <summary>
	/// The list is null until created, so calling Count or Add on it before then throws
	/// NullReferenceException.
	/// </summary>
	private List<FinalAscentShoreFlat.DeepDweller> _deep;

	private FinalAscentShoreFlat.Layout _deepLay;

	private Material _deepLook;

	private FinalAscentDeepLook.Batch _deepBatch;

	private Material _deepGlowLook;

	private FinalAscentDeepLook.Batch _deepGlowBatch;

	private bool _deepEmit;

	private Material _deepHaloLook;

	private bool _deepHaloSought;

	private int _deepHalos;

	private int _deepProbes;

	private const float AirSchoolNear = 110f;
	private const float AirFleeFrom = 3.5f;
	private const float AirProbe = 0.6f;
	private const int AirProbePoints = 12;
	private List<FinalAscentShoreFlat.AirSchool> _airSchools;
	private Material _airLook;
	private FinalAscentSeaLife.Batch _airBatch;
	/// <summary>
	/// A double keeps about 15 to 16 significant digits, so at one million it still resolves
	/// microseconds, while a float's spacing at that size is 0.0625. _fishOffset, _jellyClock,
	/// _critterMs and _fishMs are doubles as well.
	/// </summary>
	private double _airOffset;
	private bool _airClockSet;
	private const float CaveReach = 90f;
	private const int CaveMost = 4;
	private const float CaveBurstEvery = 8f;
	private const float CaveBurstFor = 1.6f;
	/// <summary>
	/// CaveBurstRate (45) is 18 times CaveSeepRate (2.5). A rate of 45 applied over CaveBurstFor
	/// (1.6) amounts to 72.
	/// </summary>
	private const float CaveBurstRate = 45f;
	private const float CaveSeepRate = 2.5f;
	private const float CaveSpread = 1.6f;
	private float _cavePick;
	/// <summary>
	/// The gap from ChillGlowLeast (0.3) to ChillGlowMost (0.6) is 0.3, the same as
	/// ChillGlowFullAt.
	/// </summary>
	private const float ChillGlowLeast = 0.3f;
	private const float ChillGlowMost = 0.6f;
	private const float ChillGlowFullAt = 0.3f;
	private const float ChillGlowEase = 0.8f;
	private const float ChillCheck = 0.25f;
	private const float ChillLooksEvery = 2f;
	private float _chillAt;
	private const string ClamRpc = "RPC_FinalAscentClamSnap";
	private const float ClamSnapReach = 1.2f;
	private const float ClamSnapHigh = 1.5f;
	/// <summary>
	/// ClamHoldMin (2) is below ClamHoldMax (3), which is below ClamHoldCap (3.5). ClamHoldLeast
	/// (0.7) is lower than all three.
	/// </summary>
	private const float ClamHoldMin = 2f;
	private const float ClamHoldMax = 3f;
	private const float ClamHoldCap = 3.5f;
	private const float ClamHoldLeast = 0.7f;
	private const float ClamKick = 0.4f;
	private const float ClamWriggle = 0.6f;
	/// <summary>
	/// ClamImmune (6) is 2 shorter than ClamRearm (8).
	/// </summary>
	private const float ClamImmune = 6f;
	private const float ClamRearm = 8f;
	private const float ClamSeat = 0.75f;
	/// <summary>
	/// ClampMost (80) is twice ClampPull (40).
	/// </summary>
	private const float ClampPull = 40f;
	private const float ClampDamp = 9f;
	private const float ClampMost = 80f;
	private const float ClamPushUp = 2.2f;
	private const float ClamPushAway = 1.2f;
	private const float ClamBreathe = 6f;
	private const float ClamBreathPeriod = 4.5f;
	private const float ClamShutFor = 0.12f;
	private const float ClamReopenFor = 2.5f;
	private const float ClamGripAngle = 5f;
	private const float ClamAnimNear = 90f;
	private const float ClamBubbleNear = 40f;
	private const float ClamBubbleSlot = 3.5f;
	private const float ClamToolReach = 25f;
	/// <summary>
	/// The grip fields start in an off state: _gripOn and _gripKick are false, the times are 0, the
	/// vectors are zero, and _gripClam and _gripHud are null.
	/// </summary>
	private bool _gripOn;
	private FinalAscentSnapClams.Clam _gripClam;
	private Vector3 _gripAnchor;
	private float _gripStart;
	private float _gripUntil;
	private float _gripFreeUntil;
	private bool _gripKick;
	private Vector3 _gripAway;
	private bool _clamForce;
	private int _clamKicks;
	private GameObject _gripHud;
	/// <summary>
	/// CritterNear plus CritterFadeBand is 116, which is below CritterCheckNear (180).
	/// </summary>
	private const float CritterNear = 100f;
	private const float CritterFadeBand = 16f;
	private const float CritterCheckNear = 180f;
	private const int CritterChecksPerFrame = 3;
	/// <summary>
	/// These scare distances are internal. Within this group SnailScare (1) is the lowest and
	/// OctopusScare (2.2) the highest, and SquidScare (2.5), declared further down, is higher than
	/// all of them.
	/// </summary>
	internal const float CrabScare = 1.6f;
	internal const float SnailScare = 1f;
	internal const float HermitScare = 1.2f;
	internal const float DusterScare = 1.5f;
	internal const float OctopusScare = 2.2f;
	internal const float RayScare = 2f;
	internal const float HorseScare = 1.4f;
	/// <summary>
	/// The calm values rise from CrabCalm (4) to OctopusCalm (20) to RayCalm (25).
	/// </summary>
	private const float CrabCalm = 4f;
	private const float OctopusCalm = 20f;
	private const float RayCalm = 25f;
	/// <summary>
	/// Read as distance over duration, JetLength and JetFor give 7 / 1.6 = 4.375. RayFlight and
	/// RayFor give 9 / 3.2 = 2.8125, and SquidJetLength and SquidJetFor give 12 / 1.3, about 9.23.
	/// </summary>
	private const float JetLength = 7f;
	private const float JetFor = 1.6f;
	private const float JetArc = 0.8f;
	private const float RayFlight = 9f;
	private const float RayFor = 3.2f;
	private const float RayArc = 1.1f;
	private const float CucumberGlowDay = 0.25f;
	private const float CucumberGlowNight = 0.85f;
	private const float CucumberHaloDay = 0.1f;
	private const float CucumberHaloNight = 0.55f;
	private const float CucumberPulse = 7f;
	/// <summary>
	/// CritterPuffQueue (3500) equals GlowQueue, EelGlowQueue and PuffQueueUnder.
	/// </summary>
	private const int CritterPuffQueue = 3500;
	private Material _critterLook;
	private FinalAscentCritterLook.Batch _critterBatch;
	private float _caveCrittersAt;
	private Material _haloLook;
	private bool _haloSought;
	/// <summary>
	/// The block is null until created. A MaterialPropertyBlock lets values be set per renderer
	/// without creating new Material instances.
	/// </summary>
	private MaterialPropertyBlock _haloProps;
	private ParticleSystem _critterPuff;
	private Material _critterPuffLook;
	/// <summary>
	/// The three statistics start at 0. _critterMs is a double, while the other two are ints.
	/// </summary>
	private int _critterFrames;
	private double _critterMs;
	private int _critterMost;
	private int _inks;
	private int _sandPuffs;
	internal const string Key = "flood";
	private const string Tag = "[FinalAscent]";
	private const float BelowFire = 15f;
	private const float GloomAbove = 50f;
	private const float BelowSummit = 15f;
	private const float TopFire = 30f;
	private const float Douse = 3f;
	private const float DouseScan = 0.5f;
	private const float RetargetEvery = 1f;
	private const float PermaAir = 1.5f;
	private const float BelowPlayers = 15f;
	private const float NoFireAbove = 3f;
	private const float Lead = 4f;
	private const float RiseFor = 15f;
	private const float DrainFor = 20f;
	/// <summary>
	/// GridEdge (1500) is half of Span (3000). GridHalf (120) cells of GridCell (1) on each side
	/// make 240 across.
	/// </summary>
	private const float Span = 3000f;
	private const int GridHalf = 120;
	private const float GridCell = 1f;
	private const float GridEdge = 1500f;
	private const float WaveReach = 110f;
	private const float Dive = 6f;
	private const float MoteBox = 14f;
	private const float MoteRate = 30f;
	private const float MoteLife = 6f;
	private const float DayLum = 0.5f;
	private const float NightLight = 0.55f;
	private const string BundleFile = "truefinalascent.flood.bundle";
	private const string SheetShader = "TrueFinalAscent/Underwater";
	private const string BubbleShader = "TrueFinalAscent/Bubble";
	private const string SurfaceShader = "TrueFinalAscent/WaterSurface";
	private const string WaveShaderName = "TrueFinalAscent/Tsunami";
	private const string SprayShaderName = "TrueFinalAscent/Spray";
	private const string SplashShaderName = "TrueFinalAscent/Splash";
	private const string RushSound = "Au_Waterfall_Middle";
	private const string SurgeSound = "Au_WaterExplosion";
	private const string SurgeTail = "Au_WaterSplash_Big";
	private const float RushLoud = 0.8f;
	private const float RushDrain = 0.55f;
	private const float SurgePitch = 0.6f;
	private const float SurgeLoud = 0.25f;
	private const float TailLoud = 0.2f;
	private const float RushPitch = 0.65f;
	private const float TailAfter = 0.45f;
	/// <summary>
	/// RushFar (200) is ten times RushNear (20).
	/// </summary>
	private const float RushNear = 20f;
	private const float RushFar = 200f;
	private const float RushDecay = 1.6f;
	private const float RushEase = 1f;
	private const float HumPitch = 0.45f;
	private const float HumCutoff = 500f;
	private const float HumLoud = 0.45f;
	private const float SlowWalk = 0.7f;
	private const float SlowJump = 1f;
	private const float Brighter = 0.3f;
	/// <summary>
	/// BlurFrom (12) is below BlurTo (50), a span of 38.
	/// </summary>
	private const float BlurFrom = 12f;
	private const float BlurTo = 50f;
	private const float BlurRadius = 1f;
	/// <summary>
	/// Float, SwimAnim, ClimbPace and ClimbCost are internal, so other types in the assembly can
	/// read them. Float (0.12) equals ThingSink.
	/// </summary>
	internal const float Float = 0.12f;
	private const float MaxSink = 1.8f;
	private const float Hang = 0.9f;
	private const float SinkIn = 1.5f;
	internal const float SwimAnim = 0.5f;
	internal const float ClimbPace = 0.5f;
	internal const float ClimbCost = 0.25f;
	private const float HoldAfter = 0.25f;
	private const float SwimSpeed = 3.2f;
	private const float FloatCost = 0.015f;
	private const float SwimCost = 0.06f;
	/// <summary>
	/// StrokeTime (0.62) is shorter than StrokeEvery (0.8), and SteerStrokeEvery (1.3) is longer
	/// than both.
	/// </summary>
	private const float StrokeEvery = 0.8f;
	private const float SteerStrokeEvery = 1.3f;
	private const float SteerStrokeLoud = 0.55f;
	private const float StrokeTime = 0.62f;
	private const float StrokeRise = 2.6f;
	private const float StrokeStock = 1.4f;
	private const float StrokeCost = 0.025f;
	private const float CrestBand = 0.25f;
	private const float CrestRise = 1.2f;
	private const float TreadBand = 0.6f;
	private const float TreadRise = 0.8f;
	/// <summary>
	/// This internal static bool is shared by every instance, can be written from anywhere in the
	/// assembly, and starts false.
	/// </summary>
	internal static bool FreeSwim;
	private const float SteerSpeed = 1.5f;
	private const float PullSteerCost = 0.04f;
	private const float DiveSpeed = 2.2f;
	private const float StrokeMuffled = 1100f;
	private const float Muffled = 700f;
	private const float ScanEvery = 2f;
	private const float IdleMin = 2.5f;
	private const float IdleMax = 5f;
	private const float TalkRate = 45f;
	private const float OutMin = 2f;
	private const float OutMax = 4f;
	private const float Gasping = 0.25f;
	private const float GaspMin = 0.5f;
	private const float GaspMax = 1.1f;
	private const float BubbleRise = 15f;
	/// <summary>
	/// 1f / 3f is folded at compile time to the nearest float, about 0.33333334, not an exact
	/// third. Multiplied by 3 it still rounds back to exactly 1 in float arithmetic.
	/// </summary>
	private const float PocketShare = 1f / 3f;
	private const float PocketFill = 30f;
	private const float LimpSink = 0.35f;
	private const float LimpBrake = 4f;
	internal const float SinkSpeed = 1f;
	private const float BalloonAir = 0.5f;
	private const float ThingSink = 0.12f;
	private const float ThingBrake = 2.5f;
	private const float ThingMaxSink = 1.5f;
	private const float ThingScan = 0.5f;
	private const float ThingReach = 60f;
	/// <summary>
	/// _vanillaLayer starts at 0, which is Unity's Default layer index, so an unset value looks the
	/// same as a real Default-layer reading. _vanillaWater is a static Material and is null until
	/// assigned.
	/// </summary>
	private static Material _vanillaWater;
	private static int _vanillaLayer;
	/// <summary>
	/// DryGrace, Drowsier and Recover are internal. Among the values in this run, Drown (0.05) is
	/// the smallest and AirBack (15) the largest.
	/// </summary>
	internal const float DryGrace = 2.5f;
	private const float NightmareGasp = 1f;
	internal const float Drowsier = 1.5f;
	internal const float Recover = 0.7f;
	private const float AirBack = 15f;
	private const float Drown = 0.05f;
	/// <summary>
	/// OwnDrowse, together with OwnCold and FrostCold below, is an internal static flag: one value
	/// for all instances, starting false.
	/// </summary>
	internal static bool OwnDrowse;
	private const float NightChill = 0.03f;
	private const float NightChillEvery = 3f;
	private const float NightDeepEvery = 1.5f;
	internal static bool OwnCold;
	internal static bool FrostCold;
	private const float ColdPace = 0.88f;
	private const float HeatCooling = 0.05f;
	/// <summary>
	/// BarWide (360) is thirty times BarHigh (12), and PromptUp (54) is 28 above BarUp (26).
	/// </summary>
	private const float BarWide = 360f;
	private const float BarHigh = 12f;
	private const float BarUp = 26f;
	private const float PromptUp = 54f;
	private const float NearVoice = 10f;
	private const float FarVoice = 25f;
	/// <summary>
	/// The Cut values fall from CutClose (950) through CutNear (650) and CutSplit (420) to CutFar
	/// (280), so CutSplit lies between CutNear and CutFar.
	/// </summary>
	private const float CutClose = 950f;
	private const float CutNear = 650f;
	private const float CutFar = 280f;
	private const float CutSplit = 420f;
	private const float RingNear = 1f;
	private const float RingFar = 1.6f;

	/// <summary>
	/// This static delegate is null until assigned. Calling it directly while it is null throws
	/// NullReferenceException, whereas Curve?.Invoke(p) returns a nullable float that is null.
	/// </summary>
	internal static System.Func<Vector3, float> Curve;

	private bool _swell;
	private bool _clipOn;
	private float _clipDir;
	private float _clipX;
	/// <summary>
	/// This static reference stays set after Unity destroys the component it points to. Unity's
	/// overloaded == then reports it as null.
	/// </summary>
	private static FinalAscentFlood _instance;
	/// <summary>
	/// _loaded and the six shader fields are static, so they are shared by all instances and
	/// persist from one instance to the next. _loaded starts false.
	/// </summary>
	private static bool _loaded;
	private static Shader _sheetShader;
	private static Shader _bubbleShader;
	private static Shader _surfaceShader;
	private static Shader _waveShader;
	private static Shader _sprayShader;
	private static Shader _splashShader;
	private bool _active;
	private bool _weather;
	private bool _draining;
	private float _startedAt;
	private float _from;
	private float _to;
	private float _rest;
	/// <summary>
	/// _level and _rest start at 0 and _center at the zero vector. The Unity references that
	/// follow, such as _surface, _volume and _tone, start null.
	/// </summary>
	private float _level;
	private float _k;
	private Vector3 _center;
	private GameObject _surface;
	private Material _surfaceLook;
	private Volume _volume;
	/// <summary>
	/// ColorAdjustments is a URP volume override, and its parameters take effect through the Volume
	/// whose profile contains it.
	/// </summary>
	private ColorAdjustments _tone;
	private ParticleSystem _motes;
	private GameObject _sheet;
	private Material _sheetLook;
	private Camera _eye;
	private UniversalAdditionalCameraData _eyeData;

	/// <summary>
	/// An enum field defaults to its zero member, which for URP's CameraOverrideOption is Off.
	/// </summary>
	private CameraOverrideOption _eyeDepthWas;

	private CameraOverrideOption _eyeColorWas;
	private bool _wasUnder;
	private float _crossedAt;
	private ParticleSystem _bubbles;
	private AudioSource _rush;
	private AudioLowPassFilter _rushDull;
	private float _rushBase;
	private AudioSource _voice;
	private AudioSource _surge;
	private AudioSource _hum;
	private bool _noSprint;
	private bool _slowFound;
	private bool _hushed;
	private float _scanAt;
	private float _begunAt;
	private float _strokeAt;
	private float _heldFor;
	private float _liftUntil;
	private float _restSince;
	private bool _holding;
	private AudioSource _splash;
	/// <summary>
	/// AirEvery (1) is declared among the fields rather than with the other constants, and where it
	/// sits has no effect on its value.
	/// </summary>
	private const float AirEvery = 1f;
	private float _airSend;
	private float _drowned;
	private float _chilled;
	private float _airBack;
	private UnityEngine.Material _pocketSkin;
	private float _thingsAt;
	private static bool _thingsFull;
	private GameObject _hud;
	private TextMeshProUGUI _prompt;
	private TextMeshProUGUI _count;
	private Image _gauge;
	private RectTransform _fill;
	private AudioLowPassFilter _splashDull;
	private DepthOfField _blur;
	/// <summary>
	/// _use is a static Func that takes a Character, a float and two bools and returns a bool. It
	/// is null until assigned.
	/// </summary>
	private static System.Func<Character, float, bool, bool, bool> _use;
	private bool _pendingBegin;
	private int _scene;
	private const float OrphanFor = 5f;
	private float _orphan;
	private float _goalAt;
	private float _fallsAt;
	private float _douseAt;
	/// <summary>
	/// These static lists are shared by all instances and are null until created. Keeping
	/// MeshRenderer references in them does not stop Unity from destroying those renderers, and
	/// destroyed renderers then compare equal to null.
	/// </summary>
	private static List<MeshRenderer> _foreseen;
	private static List<MeshRenderer> _foreseenFalls;
	private static float _foreseenTo;
	private static GameObject _summitRoot;
	private static float _summitTop;
	private static Mesh _grid;
	private const float TowCost = 1.25f;
	private const float TowReach = 4f;
	private const float TowCone = 60f;
	private const float TowLoose = 8f;
	private const float TowAhead = 0.9f;
	private const float TowGain = 3f;
	private const float TowFast = 6f;
	private float _towSentAt;
	private float _towPruneAt;
	private Vector3 _swamFrom;
	private bool _swamHas;
	private float _swamAt;
	/// <summary>
	/// SwamMin (0.2) is less than half of SwamEvery (0.5).
	/// </summary>
	private const float SwamEvery = 0.5f;
	private const float SwamMin = 0.2f;
	private const float DolphinDrawNear = 170f;
	private const float DolphinPlanNear = 120f;
	/// <summary>
	/// DolphinBudget (160) is ten times DolphinMostDrawn (16).
	/// </summary>
	private const int DolphinBudget = 160;
	private const float DolphinMeetReach = 12f;
	private const float DolphinMeetHigh = 5f;
	private const float DolphinThinkEvery = 0.25f;
	private const float DolphinGroupNear = 80f;
	/// <summary>
	/// DolphinCooldown (120) is six times SuperSwimFor (20) and twelve times DolphinLate (10).
	/// </summary>
	private const float DolphinCooldown = 120f;
	private const float DolphinLate = 10f;
	private const float SuperSwimFor = 20f;
	private const float SuperSwimTimes = 2f;
	private const float SuperTrailEvery = 0.05f;
	private const float SuperTrailNear = 60f;
	private const int DolphinMostDrawn = 16;
	internal const string DolphinCapKey = "FAdlp";
	internal const string DolphinRoomKey = "APODL";
	private const float SuperLoud = 0.8f;
	private static string _dolCapRoom;
	private float _superTrailAt;
	private Material _dolLook;
	/// <summary>
	/// A GraphicsBuffer holds native GPU memory that the garbage collector does not reclaim, so
	/// Unity expects Release or Dispose to be called on it.
	/// </summary>
	private GraphicsBuffer _dolBuffer;
	private int _dolDrawn;
	private AudioSource _dolVoice;
	private AudioSource _dolFlat;
	internal const string SeaHazardCapKey = "FAsea";
	private const string EelRpc = "RPC_FinalAscentEelShock";
	private static string _seaHazardCapRoom;
	private const float EelReach = 2f;
	/// <summary>
	/// EelParalyseMin (15) is below EelParalyseMax (25), and EelAway and EelPlayerCalm are both 60.
	/// </summary>
	private const float EelParalyseMin = 15f;
	private const float EelParalyseMax = 25f;
	private const float EelAway = 60f;
	private const float EelPlayerCalm = 60f;
	private const float EelFleeFor = 4.5f;
	private const float EelFleeSpeed = 3.2f;
	private const float EelFleeRise = 0.25f;
	private const float EelBackFor = 3f;
	private const float EelBackSlide = 0.7f;
	private const float EelDrawNear = 120f;
	private const float EelRoom = 0.3f;
	private const float EelBend = 0.1f;
	private const float EelWaveK = 9f;
	private const float EelIdleRate = 2.2f;
	private const float EelIdleStrength = 0.45f;
	private const float EelFleeRate = 11f;
	private const float EelFleeStrength = 1.3f;
	private const float EelSparkSlot = 4f;
	private const float EelSparkFor = 0.45f;
	private const float EelSparkChance = 0.9f;
	private const float EelSparkSee = 110f;
	/// <summary>
	/// EelSparkSizeMin (0.06) is below EelSparkSizeMax (0.13). EelZapNear (2) is below EelZapFar
	/// (28).
	/// </summary>
	private const float EelSparkSizeMin = 0.06f;
	private const float EelSparkSizeMax = 0.13f;
	private const int EelBurstSparks = 20;
	private const float EelArcWidth = 0.055f;
	private const float EelHearNear = 5f;
	private const float EelHearFar = 25f;
	/// <summary>
	/// EelCutDry (6000) is 2.4 times EelCutWet (2500). PuffCutDry and PuffCutWet keep a ratio of
	/// 2.5 (5000 and 2000).
	/// </summary>
	private const float EelCutDry = 6000f;
	private const float EelCutWet = 2500f;
	/// <summary>
	/// EelVoiceCount is 4. The five per-voice arrays below (_eelVoices, _eelDull, _eelVoiceEnd,
	/// _eelVoiceLoud, _eelVoiceClear) start null.
	/// </summary>
	private const int EelVoiceCount = 4;
	private const float EelZapNear = 2f;
	private const float EelZapFar = 28f;
	private const float EelZapFor = 1.8f;
	private const float EelSinkSpeed = 1.6f;
	private const float EelSinkGain = 6f;
	private const int EelGlowQueue = 3500;
	private const float EelGlowClarity = 4f;
	private const int EelArcsMost = 10;
	private const float EelToolReach = 25f;
	private Material _eelLook;
	private EelBatch _eelBatch;
	private ParticleSystem _eelSparks;
	private Material _eelSparkLook;
	private Material _eelArcLook;
	private bool _eelGlowSought;
	private AudioSource[] _eelVoices;
	private AudioLowPassFilter[] _eelDull;
	private float[] _eelVoiceEnd;
	private float[] _eelVoiceLoud;
	private bool[] _eelVoiceClear;
	/// <summary>
	/// _eelVoice, _eelImmuneUntil and _eelParalysedUntil all start at 0.
	/// </summary>
	private int _eelVoice;
	private float _eelImmuneUntil;
	private float _eelParalysedUntil;
	private bool _eelForce;
	internal const string JellyKey = "FAjly";
	internal const string JellyPullCapKey = "FAjlp";
	private const string JellyPullRpc = "RPC_FinalAscentJellyPull";
	private static string _jellyPullCapRoom;
	private const float JellyPullReach = 2.6f;
	private const float JellyPullAim = 0.45f;
	private const float JellyPullTrust = 6f;
	internal const string JellyHellName = "JellyHell";
	/// <summary>
	/// JellyCheckNear (320) is larger than JellyNearUnder plus JellyFadeBand (130 + 20 = 150).
	/// </summary>
	private const float JellyNearAbove = 110f;
	private const float JellyNearUnder = 130f;
	private const float JellyFadeBand = 20f;
	private const float JellyCheckNear = 320f;
	private const float JellyStrandNear = 70f;
	private const float JellyStrandMin = 0.45f;
	private const float JellyStrandMax = 0.8f;
	private const float JellyGlowDay = 0.45f;
	private const float JellyGlowNight = 0.9f;
	private const float JellyHaloDay = 0.16f;
	private const float JellyHaloNight = 0.6f;
	private const float JellyLureAhead = 7f;
	private const float JellyLureFor = 90f;
	/// <summary>
	/// JellyHeat is internal static. _jellyOwed, _jellyOwner and the two grip fields are private
	/// static, shared by every instance. _jellyOwner is a Character reference that Unity's ==
	/// reports as null once that object is destroyed.
	/// </summary>
	internal static bool JellyHeat;
	private static float _jellyOwed;
	private static Character _jellyOwner;
	private static string _jellySentRoom;
	private static int _jellySentHash;
	private static FinalAscentJellyGrip _jellyGrip;
	private static FinalAscentJellyGrip _jellyOtherGrip;
	/// <summary>
	/// _jellyClock is a double. Because 0 is also a valid clock value, _jellyClockSet, which starts
	/// false, is what tells an unset clock apart from a real one.
	/// </summary>
	private double _jellyClock;
	private bool _jellyClockSet;
	private Material _jellyLook;
	private Material _strandLook;
	private FinalAscentFireJellyLook.Batch _jellyBatch;
	private FinalAscentFireJellyLook.Batch _strandBatch;
	private Mesh _jellyHalo;
	private Vector2 _jellyLureAt;
	private float _jellyLureUntil;
	private static Shader _seaLifeShader;
	private const float FishNearUnder = 120f;
	private const float FishNearAbove = 80f;
	private const float FishFadeBand = 20f;
	private const float FishCheckNear = 240f;
	private const int FishChecksPerFrame = 2;
	/// <summary>
	/// FishCap (1200) and FishReportEvery (1800) are both ints.
	/// </summary>
	private const int FishCap = 1200;
	/// <summary>
	/// FleeFrom (2.2) is below FleeMost (3.5), and both are internal.
	/// </summary>
	internal const float FleeFrom = 2.2f;
	private const float FleeSpeed = 8f;
	private const float FleeBack = 1f;
	internal const float FleeMost = 3.5f;
	private const float FishClockEase = 0.2f;
	/// <summary>
	/// FishClockSnap (0.5) is a double constant, the same type as _fishOffset.
	/// </summary>
	private const double FishClockSnap = 0.5;
	private Material _fishLook;
	private FinalAscentSeaLife.Batch _fishBatch;
	private bool _fishWarm;
	private double _fishOffset;
	private bool _fishClockSet;
	/// <summary>
	/// The four fish statistics start at 0, and _fishMs is a double.
	/// </summary>
	private int _fishFrames;
	private double _fishMs;
	private int _fishMost;
	private int _fishShadowMost;
	private const int FishReportEvery = 1800;
	private const string GlowShaderName = "TrueFinalAscent/Glow";
	internal const int GlowQueue = 3500;
	private static UnityEngine.Shader _glowShader;
	/// <summary>
	/// StormLight, DarkLight, DeepGiven and MoonHue are all 0.5. DarkGlowGain (8) is the largest
	/// value in this run.
	/// </summary>
	private const float StormLight = 0.5f;

	private const float DarkLight = 0.5f;

	private const float SkyFlash = 0.35f;

	private const float DeepGiven = 0.5f;

	private const float NightLightAbove = 0.35f;

	private const float MoonHue = 0.5f;

	private const float DarkGlowGain = 8f;
	/// <summary>
	/// MuffleEvery (3) is an int. _muffleWait starts at 0 and both _muffle flags start false.
	/// </summary>
	private const int MuffleEvery = 3;
	private int _muffleWait;
	private bool _muffleUnder;
	private bool _muffleRests;
	private float _scanAllAt;
	private const float ScanAllEvery = 10f;
	/// <summary>
	/// AttachMost (24) is an int, while AttachMs (1.0) is a double.
	/// </summary>
	private const int AttachMost = 24;
	private const double AttachMs = 1.0;
	internal const string PufferCapKey = "FApuf2";
	private const string PuffRpc = "RPC_FinalAscentPuffWaves";
	private static string _pufferCapRoom;
	private const float PuffSeeNear = 40f;
	private const float PuffToolReach = 25f;
	/// <summary>
	/// PuffRingCount (12) is twice PuffWaveCore (6).
	/// </summary>
	private const int PuffWaveCore = 6;
	/// <summary>
	/// Each puff range keeps Min below Max: cloud size 0.6 to 1.1, cloud speed 2.5 to 5 and ring
	/// size 0.4 to 0.6.
	/// </summary>
	private const float PuffCloudSizeMin = 0.6f;
	private const float PuffCloudSizeMax = 1.1f;
	private const float PuffCloudSpread = 0.6f;
	private const float PuffCloudSpeedMin = 2.5f;
	private const float PuffCloudSpeedMax = 5f;
	private const float PuffWaveLife = 1.1f;
	private const float PuffCloudDrag = 2.5f;
	private const float PuffCloudFade = 0.7f;
	private const int PuffRingCount = 12;
	private const float PuffRingStart = 0.3f;
	private const float PuffRingSpeed = 7f;
	private const float PuffRingSizeMin = 0.4f;
	private const float PuffRingSizeMax = 0.6f;
	private const float PuffRingLife = 0.8f;
	private const float PuffWaveStale = 0.5f;
	private const int PuffQueueUnder = 3500;
	private const float PuffCloudClarity = 1.75f;
	private const float PuffCloudWaterTint = 0.35f;
	private const int PuffCloudsMost = 8;
	private const int PuffBubbles = 14;
	/// <summary>
	/// PuffVoiceCount is 3. The four per-voice arrays start null, and the indexes _puffVoice and
	/// _puffHissVoice start at 0.
	/// </summary>
	private const int PuffVoiceCount = 3;
	private const float PuffPopVolume = 1f;
	/// <summary>
	/// PuffPopPitch (2.35) is above PuffPopFallbackPitch (1.6).
	/// </summary>
	private const float PuffPopPitch = 2.35f;
	private const float PuffPopFallbackPitch = 1.6f;
	private const float PuffHissVolume = 0.06f;
	private const float PuffHissPitch = 1.3f;
	private const float PuffCutDry = 5000f;
	private const float PuffCutWet = 2000f;
	private const float PuffHearNear = 2f;
	private const float PuffHearFar = 40f;
	private ParticleSystem _puffCloud;
	private Material _puffCloudLook;
	private ParticleSystem.Particle[] _puffCloudParts;
	private float _puffCloudTop;
	private bool _puffCloudAbove;
	private AudioSource[] _puffPop;
	private AudioSource[] _puffHiss;
	private AudioLowPassFilter[] _puffPopDull;
	private AudioLowPassFilter[] _puffHissDull;
	private int _puffVoice;
	private int _puffHissVoice;
	private int _puffWarm;
	private int _puffsSeen;
	private int _cloudsSeen;
	private float _puffPruneAt;
	private bool _puffForce;
	/// <summary>
	/// SharkRollMin and SharkRollMax (50 to 70), like SharkActiveMin and SharkActiveMax (30 to 50),
	/// keep Min below Max.
	/// </summary>
	private const float SharkRollMin = 50f;
	private const float SharkRollMax = 70f;
	private const float SharkChance = 0.1f;
	private const float SharkArmWet = 5f;
	private const float SharkActiveMin = 30f;
	private const float SharkActiveMax = 50f;
	private const float SharkSize = 1.6f;
	private const float SharkMouth = 1.25f;
	private const float SharkFinTop = 0.62f;
	private const float SharkBiteReach = 1.7f;
	private const float SharkBiteInjury = 0.3f;
	private const float SharkBiteAir = 30f;
	private const float SharkAwayFor = 10f;
	private const float SharkPickAfter = 2f;
	private const float SharkLostMin = 5f;
	private const float SharkLostMax = 10f;
	/// <summary>
	/// The shark speeds rank SharkInSpeed (6), SharkOutSpeed (5.1), SharkHuntSpeed (3.9),
	/// SharkAwaySpeed (3.4) and SharkLurkSpeed (1.9). The turn values rise from 70 to 115 to 200.
	/// </summary>
	private const float SharkInSpeed = 6f;
	private const float SharkHuntSpeed = 3.9f;
	private const float SharkAwaySpeed = 3.4f;
	private const float SharkLurkSpeed = 1.9f;
	private const float SharkOutSpeed = 5.1f;
	private const float SharkAccel = 3f;
	private const float SharkTurn = 70f;
	private const float SharkTurnHunt = 115f;
	private const float SharkTurnLunge = 200f;
	private const float SharkLungeNear = 6f;
	private const float SharkClimb = 2.5f;
	private const float SharkArrive = 45f;
	private const float SharkInMost = 25f;
	private const float SharkOutMost = 40f;
	private const float SharkLurkRadius = 18f;
	private const float SharkEdgeInset = 6f;
	private const float SharkSpawnSpread = 30f;
	private const float SharkMinDepth = 1.4f;
	private const float SharkFloorClear = 0.65f;
	private const float SharkIceClear = 0.9f;
	private const float SharkFinShow = 0.3f;
	private const float SharkLonely = 15f;
	private const float SharkStuckFor = 5f;
	private const float SharkIgnoreFor = 8f;
	private const float SharkSendEvery = 0.2f;
	private const float SharkStale = 2.5f;
	private const float SharkFade = 2f;
	private const float SharkDrawNear = 160f;
	private const float SharkWakeNear = 80f;
	private const float SharkHearMargin = 30f;
	internal const string SharkCapKey = "FAshk";
	private const string SharkRpc = "RPC_FinalAscentShark";
	private const string SharkEyeRpc = "RPC_FinalAscentSharkEye";
	private const float SharkEyeEvery = 8f;
	private const float SharkGonePitch = 1.25f;
	private const float SharkGoneVolume = 0.6f;
	private const float SharkGoneSplashVolume = 0.2f;
	private const float SharkGulpSplash = 1f;
	/// <summary>
	/// SharkGulpBubbles is an int, 48.
	/// </summary>
	private const int SharkGulpBubbles = 48;
	private const float SharkBodyR = 0.55f;
	private const float SharkSnout = 2f;
	private static string _sharkCapRoom;
	/// <summary>
	/// The three SharkMode fields start at the member whose value is 0. _sharkPrey and _sharkEyed
	/// are Character references and are null until assigned.
	/// </summary>
	private SharkMode _sharkMode;
	private Vector3 _sharkPos;
	private float _sharkSteerAt;
	private float _sharkSpeed;
	private float _sharkVy;
	private float _sharkModeAt;
	private bool _sharkArmed;
	private Character _sharkPrey;
	private Character _sharkEyed;
	private float _sharkPreyBest;
	private float _sharkPreyBestAt;
	private float _sharkPreyAt;
	private Vector3 _sharkAway;
	private Vector3 _sharkGroup;
	private float _sharkLurkAngle;
	private float _sharkSendAt;
	private SharkMode _sharkSent;
	private FinalAscentShoreFlat.Layout _sharkLay;
	private Vector3 _sharkOrigin;
	private SharkMode _sharkHeard;
	private Vector3 _sharkHeardPos;
	private Vector3 _sharkHeardVel;
	private float _sharkHeardAt;
	private Vector3 _sharkDrawPos;
	private float _sharkPhase;
	private float _sharkWakeAt;
	private Material _sharkLook;
	private FinalAscentSeaLife.Batch _sharkBatch;
	private AudioSource _sharkFlat;
	private AudioSource _sharkNear;
	private AudioSource _sharkSplash;
	private int _sharkWarm;
	private const float WatchDiveBlend = 0.8f;
	private const float WatchDiveBelow = 0.3f;
	private int _watchView;
	private int _watchJelly;
	private int _watchAirView;
	/// <summary>
	/// SplashFrom (2) is below SplashFull (10).
	/// </summary>
	private const float SplashFrom = 2f;
	private const float SplashFull = 10f;
	private const float SplashOut = 3f;
	private const float SplashReach = 120f;
	/// <summary>
	/// RingsPerFrame (48) is twelve times PlumesPerFrame (4).
	/// </summary>
	private const int RingsPerFrame = 48;
	private ParticleSystem _drops;
	private ParticleSystem _rings;
	private ParticleSystem _mist;
	private Material _dropLook;
	private Material _ringLook;
	private Material _mistLook;
	private Transform _dropFloor;
	private int _ringsFrame;
	private int _ringsLeft;
	private const float EntryFall = 2.5f;
	private const float EntryMinSpeed = 3.5f;
	private const float EntrySpeed = 7f;
	private const float EntryTop = 18f;
	private const float EntryBoost = 1.6f;
	private const float FallStarts = 1f;
	private const float TeleportStep = 6f;
	private const float HipShift = 0.65f;
	private const float EntryGap = 0.8f;
	/// <summary>
	/// EntryVoices is 6. _entryVoices and _entryDull start null and _entryTurn at 0.
	/// </summary>
	private const int EntryVoices = 6;
	private const float EntryNear = 5f;
	private const float EntryReach = 100f;
	private const float EntryOwn = 0.8f;
	private AudioSource[] _entryVoices;
	private AudioLowPassFilter[] _entryDull;
	private int _entryTurn;
	private const float PlumeReach = 80f;
	private const int PlumesPerFrame = 4;
	private ParticleSystem _plume;
	private Material _plumeLook;
	private int _plumesFrame;
	private int _plumesLeft;
	private const float PlungeBig = 0.5f;

	/// <summary>
	/// PlungeGap (0.12) is about a third of PlungeBigGap (0.35).
	/// </summary>
	private const float PlungeGap = 0.12f;

	private const float PlungeBigGap = 0.35f;

	private const float PlungeReach = 90f;

	/// <summary>
	/// PlungeVoices is 4. The two voice arrays start null and _plungeTurn starts at 0.
	/// </summary>
	private const int PlungeVoices = 4;

	private AudioSource[] _plungeVoices;
	private AudioLowPassFilter[] _plungeDull;
	private int _plungeTurn;
	private Vector3 _plungeAt;
	private float _plungeNext;
	private float _plungeBigNext;

	private const float SpringReach = 80f;

	private const int SpringMost = 6;

	private const float SpringPickEvery = 1f;

	/// <summary>
	/// SpringRateHigh (10) is twice SpringRateLow (5).
	/// </summary>
	private const float SpringRateLow = 5f;

	private const float SpringRateHigh = 10f;

	private const float SpringBreathRise = 10f;
	private const float SpringSwell = 3f;
	private const float SpringBreathReach = 1.3f;
	private const float SpringBreathRate = 0.6f;

	private float _springPick;
	internal const float SquidScare = 2.5f;
	internal const float SquidInkReach = 4f;
	/// <summary>
	/// InkLeast (12) is below InkMost (25). SquidScare and SquidInkReach are internal as well.
	/// </summary>
	internal const float InkLeast = 12f;
	internal const float InkMost = 25f;
	private const float SquidJetLength = 12f;
	private const float SquidJetFor = 1.3f;
	private const float SquidVanish = 0.7f;
	private const float SquidHideLeast = 30f;
	private const float SquidBackClear = 12f;
	private const float SquidRegrow = 2.5f;
	private int _squidInks;
	private int _inkHits;
	private const float ChannelSight = 0.25f;
	private const float Glitter = 1f;
	private const float GlintSpread = 0.002f;
	private const float GlintMax = 5f;
	private const float GlintLow = 2f;
	private const float SkyMirror = 0.6f;
	private const float SkyMirrorCalm = 0.85f;
	private const float Gusts = 1f;
	private const float GlassCalm = 0.7f;
	private const float PeakFog = 1f;
	private const float UnderMirror = 0.55f;
	private const float UnderGlints = 0.25f;
	private const float UnderSun = 0.6f;
	private const float UnderLook = 1f;
	private const float UnderWobble = 0.06f;
	internal static bool UnderPlain;
	private const float TideSideFade = 15f;
	/// <summary>
	/// MirrorStrict is 0, so it leaves any sum unchanged and turns any product into zero.
	/// </summary>
	private const float MirrorStrict = 0f;
	/// <summary>
	/// These static switches are shared by all instances: _look2 and _sideFogOk start false and
	/// _mirrorTest starts at 0.
	/// </summary>
	private static bool _look2;
	private static bool _sideFogOk;
	private static int _mirrorTest;
	/// <summary>
	/// AirDepthQueue (3505) is 50 above OnWaterQueue (3455), which is internal.
	/// </summary>
	private const int AirLift = 550;
	private const int AirDepthQueue = 3505;
	internal const int OnWaterQueue = 3455;
	private const float AirRise = 0.15f;
	private static bool _airUp;
	private static bool _airTold;
	private static float _rainSet;
	private MeshRenderer _surfaceSkin;
	private MeshRenderer _tideSkin;
	private Material _surfaceDepth;
	private Material _tideDepthLook;
	private const int AirPrune = 64;
	private const float HeardDeep = 6.25f;
	private const float HeardTop = 0.9f;
	private const float HeardCutTop = 1600f;
	private const float HeardCutDeep = 600f;
	private static float _openDeep;
	private static float _openUnder;
	private const float HeardFor = 0.5f;
	/// <summary>
	/// MaxRise and MaxDive are both 6.5.
	/// </summary>
	private const float MaxRise = 6.5f;
	private const float MaxDive = 6.5f;
	private bool _tiredSink;
	private const float TiredUntil = 0.1f;
	private const float TiredSpeed = 2.4f;
	/// <summary>
	/// GulpLow (0.5) is twice GulpVeryLow (0.25), and GulpHitsDeep (8) is three more than GulpHits
	/// (5).
	/// </summary>
	private const float GulpLow = 0.5f;
	private const float GulpVeryLow = 0.25f;
	private const int GulpHits = 5;
	private const int GulpHitsDeep = 8;
	private const float GulpEvery = 0.25f;
	private const float GulpCooldown = 5f;
	private bool _gulpUnder;
	private float _gulpNext;
	private int _gulpLeft;
	internal const string TideKey = "APOTD";
	/// <summary>
	/// DropTo is negative (-4), unlike DropShare (0.73) and DropMin (3).
	/// </summary>
	private const float DropTo = -4f;
	private const float DropShare = 0.73f;
	private const float DropMin = 3f;
	private const float RefillFor = 15f;
	private const float TideLowFor = 20f;
	private const float TideTurn = 10f;
	private const float TideHighFor = 20f;
	/// <summary>
	/// TideLowFor (20) plus TideHighFor (20) plus two TideTurn spans of 10 add up to 60, the value
	/// of TideCycle.
	/// </summary>
	private const float TideCycle = 60f;
	private const float TideAir = 75f;
	private const float TidePick = 0.5f;
	private const float TideWriteEvery = 1f;
	private const float TideMargin = 8f;
	private const float TideKeep = 2f;
	private const float PondStep = 0.625f;
	/// <summary>
	/// These static tide fields are shared by all instances. The strings start null and _tideShift,
	/// a double, starts at 0.
	/// </summary>
	private static bool _box;
	private static bool _clip2;
	private static string _tideRaw;
	private static double _tideShift;
	private static string _tideOffline;
	private static string _tidePending;
	private static float _tidePendingUntil;
	private const float PendingFor = 3f;
	private const float LagoonAbove = 40f;
	private float _tidePhase;
	private float _tideDrop;
	private float _boxesAt;
	private bool _tideOn;
	private bool _tideSeen;
	private bool _tideScaled;
	private float _tideShare;
	private float _drawSince;
	private float _tideFloor;
	private float _tideLevel;
	private Vector2 _tideX;
	private Vector2 _tideZ;
	private float _view;
	private float _tideWriteAt;
	private GameObject _tideSurface;
	private Material _tideLook;
	internal static bool TideDrowse;
	/// <summary>
	/// WaveNormal (0.22) is slightly more than twice WaveCalm (0.1).
	/// </summary>
	private const float WaveNormal = 0.22f;
	private const float WaveCalm = 0.1f;
	private const float FoamNormal = 2.6f;
	private const float FoamCalm = 1.8f;
	private const float CrestCalm = 0.5f;
	private const float MirrorCalm = 140f;
	private const float CalmEase = 3f;
	private float _calm;
	/// <summary>
	/// FinalAscentFlood.Hue and the plain Hue used for _hue below name the same nested type, so
	/// inside the class the qualifier makes no difference.
	/// </summary>
	private FinalAscentFlood.Hue _tideHue;
	private const float FoamFrozen = 0.01f;
	private const float EdgeMoving = 1f;
	private const float EdgeResting = 0.55f;
	private const float DriftNear = 160f;
	private const float DriftRetry = 5f;
	private const int DriftLooks = 4;
	private float _driftScanAt;
	private float _driftClock;
	private const float LogShape = 2.5f;
	private const float BedPitch = 0.85f;
	private const float BedCutoff = 1000f;
	private const float BedLow = 0.45f;
	private const float BedHigh = 0.63f;
	private const float BedMove = 0.4f;
	private const float FlowRisePitch = 0.55f;
	private const float FlowFallPitch = 0.45f;
	private const float FlowSuckPitch = 0.4f;
	private const float FlowRiseLoud = 0.2f;
	private const float FlowFallLoud = 0.12f;
	private const float FlowSuckLoud = 0.07f;
	private const float FlowCutLow = 600f;
	private const float FlowCutHigh = 1400f;
	private const float FlowSuckCut = 450f;
	private const float FlowBlend = 0.5f;
	/// <summary>
	/// LapVoices is 6. _lapVoices, _lapDull and _lapFree start null.
	/// </summary>
	private const int LapVoices = 6;
	/// <summary>
	/// Each Lap pair keeps its low value below its high one: distance 3 to 28, pitch 0.6 to 0.82,
	/// loudness 0.05 to 0.08 and rate 0.35 to 0.6.
	/// </summary>
	private const float LapMin = 3f;
	private const float LapMax = 28f;
	private const float LapCutoff = 2200f;
	private const float LapPitchLow = 0.6f;
	private const float LapPitchHigh = 0.82f;
	private const float LapLoudLow = 0.05f;
	private const float LapLoudHigh = 0.08f;
	private const float LapRateLow = 0.35f;
	private const float LapRateHigh = 0.6f;
	private const float LapRateMove = 1.4f;
	private const float LapFull = 6f;
	private const float LapClear = 4f;
	private const float GurgleRate = 3f;
	private const float GurgleLoud = 0.04f;
	private const float SuckRate = 1.5f;
	private const float SuckLoud = 0.03f;
	private const float WarnFor = 3.5f;
	private const float SuckTail = 1.5f;
	private const float ShoreReach = 32f;
	private const float ShoreEvery = 0.5f;
	private const float TideTopSpeed = 0.9375f;
	private const float MotionEase = 0.4f;
	private const float RestBelow = 0.05f;
	private const float SeaRetry = 10f;
	private const float TideHumLoud = 0.2f;
	private const float TideHumCutoff = 350f;
	private const float TideHumPitch = 0.4f;
	private AudioSource _sea;
	private AudioLowPassFilter _seaDull;
	private float _seaBase;
	private float _seaRetryAt;
	private AudioSource _flow;
	private AudioLowPassFilter _flowDull;
	private float _flowBase;
	private float _flowRetryAt;
	private float _lapRetryAt;
	private float _gurgleRetryAt;
	private AudioSource[] _lapVoices;
	private AudioLowPassFilter[] _lapDull;
	private float[] _lapFree;
	private float _seaMotion;
	private float _shoresAt;
	private float _humTide;
	private AudioLowPassFilter _humDull;
	private const float EbbFade = 6f;
	private const int ToolAskFrames = 10;
	private const float SiltFor = 10f;
	private const float SiltShare = 0.85f;
	/// <summary>
	/// ClearSight (28) is more than nine times SiltSight (3), and SiltDensity (0.06) is about 10.9
	/// times ClearDensity (0.0055).
	/// </summary>
	private const float ClearSight = 28f;
	private const float SiltSight = 3f;
	private const float ClearDensity = 0.0055f;
	private const float SiltDensity = 0.06f;
	private const float DarkFrom = 3.1f;
	private const float DarkAt = 25f;
	private const float DarkBy = 0.1f;
	internal static bool DepthLookOld;
	private const float HueEase = 0.5f;
	private const float CausticTop = 0.4f;
	private const float CausticUnder = 0.8f;
	private const float Shafts = 0.22f;
	private const float CrestShine = 1f;
	private const float MirrorReach = 80f;
	private const float FlashLight = 0.6f;
	private const float Lens = 0.5f;
	private const float SplitReach = 1.2f;
	private const float LineWidth = 0.006f;
	private const float DropsFor = 2.2f;
	private const float FilterDepth = 0.8f;
	/// <summary>
	/// WakeMax is an int, 8.
	/// </summary>
	private const int WakeMax = 8;
	private const float WakeBand = 1.2f;
	private const float WakeEase = 6f;
	private const float StoneShare = 0.85f;
	private Hue _hue;
	private bool _hueSet;
	private float _hueCheckAt;
	private float _skyCheckAt;
	private bool _skyOn;
	private const float TideDepthEase = 2f;
	private const float MiniMoves = 0.3f;
	private const float MiniWake = 2.5f;
	private const float MiniRingEvery = 0.4f;
	private const float MiniRingSize = 0.9f;
	private const float MiniRingAlpha = 0.4f;
	private const float MiniRingLife = 1.9f;
	private const float MiniStepGap = 0.14f;
	private const float MiniStepLate = 0.45f;
	private const float MiniStride = 0.55f;
	private const float MiniReach = 60f;
	private const float MiniJump = 2f;
	/// <summary>
	/// MiniDropsMost (12) is twice MiniDrops (6), and MiniLoudMost (0.30) is a little under twice
	/// MiniLoud (0.16).
	/// </summary>
	private const int MiniDrops = 6;
	private const int MiniDropsMost = 12;
	private const float MiniFull = 3f;
	private const float MiniLoud = 0.16f;
	private const float MiniLoudMost = 0.30f;
	/// <summary>
	/// MiniVoices is 6. _miniVoices and _miniDull start null and _miniTurn at 0.
	/// </summary>
	private const int MiniVoices = 6;
	private const float MiniNear = 4f;
	private AudioSource[] _miniVoices;
	private AudioLowPassFilter[] _miniDull;
	private int _miniTurn;
	/// <summary>
	/// At one million the spacing between neighbouring float values is 0.0625, so a float this
	/// large moves in steps no finer than that.
	/// </summary>
	private const float GapFar = 1000000f;
	/// <summary>
	/// _gapOn and _gapBox start false, and _gapLo and _gapHi both start at 0, so until assigned the
	/// two bounds are equal.
	/// </summary>
	private bool _gapOn;
	private float _gapLo;
	private float _gapHi;
	private bool _gapBox;
}
