// The shared declarations of FinalAscentFlood (state, constants, shader ids, sounds, nested types), written
// from the callers in the FinalAscentFlood*.cs pieces. A value marked "guess" is not fixed by any caller.
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood
    {
        internal int _drawPlace;
        internal static readonly List<int> JellySeeds = new List<int>();
        private readonly List<TideBox> _boxes = new List<TideBox>();
        internal Vector3 _sharkDir;
        internal const bool TideFrozen = false; // guess: the callers do not fix the value
        private static readonly List<Airborne> AirSkins = new List<Airborne>();
        private float _air = AirMax; // seconds of air left; full at the start
        internal static readonly List<int> AnglerFled = new List<int>();
        internal const int HaloTintId = 1; // guess: the callers do not fix the value
        internal const bool TideOnly = false; // guess: the callers do not fix the value
        internal static readonly List<int> BladderOwn = new List<int>();
        internal int _sharkPlace;
        private readonly List<Chill> _chills = new List<Chill>();
        internal static readonly List<Material> AirOwn = new List<Material>();
        internal readonly List<Vector3> _cpVents = new List<Vector3>();
        internal float _tideDepth;
        private BuoyLine[] _buoyLines;
        internal readonly List<Vector3> _jellyFeel = new List<Vector3>();
        internal float _sharkRollAt;
        internal readonly Dictionary<int, float> _sharkWetSince = new Dictionary<int, float>();
        internal float LevelOf(float a0) { return default; } //TODO
        internal readonly List<Vector3> _springNear = new List<Vector3>();
        internal int _cpPlace;
        internal readonly List<Rigidbody> _cpSinking = new List<Rigidbody>();
        internal Vector3 _sharkDrawDir;
        internal float _leadFor;
        internal readonly List<Angler> _anglers = new List<Angler>();
        internal int _sharkHeardPlace;
        internal int IndexOf(int a0) { return default; } //TODO
        internal float _sharkUntil;
        internal float _sharkLonelySince;
        internal float _grown;
        internal readonly Dictionary<int, int> _anglerGone = new Dictionary<int, int>();
        internal Light[] _anglerLights;
        internal static readonly HashSet<int> BladderHidden = new HashSet<int>();
        internal int _oxyPlace;
        internal ParticleSystem.Particle[] _giantParts;
        internal readonly List<Vector4> _canyonBursts = new List<Vector4>();
        internal readonly List<int> _cpPuffOrder = new List<int>();
        private Vector4[] _dolInst = new Vector4[DolphinMostDrawn];
        internal const float Day = 1f; // guess: the callers do not fix the value
        internal int _gripPlace;
        internal const int NoiseId = 1; // guess: the callers do not fix the value
        internal readonly Dictionary<int, float> _sharkIgnore = new Dictionary<int, float>();
        internal float _cFogShade;
        private readonly List<Luggage> _dBags = new List<Luggage>();
        internal double FishClock() { return default; } //TODO
        internal readonly List<float> _cpVentDue = new List<float>();
        internal readonly List<MaterialPropertyBlock> _cpGlowProps = new List<MaterialPropertyBlock>();
        internal const int HaloColorId = 1; // guess: the callers do not fix the value
        internal int _blueLure;
        internal readonly List<Character> _bodyNear = new List<Character>();
        internal float[] _buoyY;
        internal readonly List<float> _cpPuffFar = new List<float>();
        internal readonly Dictionary<long, float> _cpPopped = new Dictionary<long, float>();
        private static readonly string[] JellyPullSounds = { "JellyPull1", "JellyPull2" }; // guess: clip names in the larder bundle
        internal int _jellyLure;
        private readonly Dictionary<int, ClamShut> _clamShut = new Dictionary<int, ClamShut>();
        internal int _gripFind;
        private readonly List<EelArc> _eelArcs = new List<EelArc>();
        private readonly Dictionary<Character, Wade> _wading = new Dictionary<Character, Wade>();
        internal float _plungeK;
        private static readonly Dictionary<FloodTool, int> ToolAsks = new Dictionary<FloodTool, int>();
        private readonly Dictionary<Character, Swimmer> _swimmers = new Dictionary<Character, Swimmer>();
        private readonly List<(MeshRenderer one, Vector3 center, float y)> _falls = new List<(MeshRenderer one, Vector3 center, float y)>();
        internal readonly Dictionary<int, float> _sharkEyeAt = new Dictionary<int, float>();
        internal float _sharkDeepSince;
        internal int _squidOf;
        internal static readonly Dictionary<Material, Material> AirCopies = new Dictionary<Material, Material>();
        private List<FinalAscentShoreFlat.CanyonSlot> _oxyCracks = new List<FinalAscentShoreFlat.CanyonSlot>();
        internal float _testBubbleAt;
        internal readonly List<uint> _cpVentSeed = new List<uint>();
        internal readonly Dictionary<int, float> _bodyEased = new Dictionary<int, float>();
        internal ParticleSystem.Particle[] _cpPuffParts;
        internal readonly Dictionary<Rigidbody, CollisionDetectionMode> _cpModes = new Dictionary<Rigidbody, CollisionDetectionMode>();
        internal Vector3[] _eelHeads;
        internal readonly List<MaterialPropertyBlock> _jellyHaloProps = new List<MaterialPropertyBlock>();
        internal readonly List<Vector3> _caveNear = new List<Vector3>();
        internal const int StatusGlowId = 1; // guess: the callers do not fix the value
        private void Play(string clip, float loud) { AudioClip one = FinalAscentLarder.Sound(clip); if (one != null && _dolFlat != null) _dolFlat.PlayOneShot(one, loud); }
        internal int _critterOf;
        private List<FinalAscentShoreFlat.CritterGroup> _caveCritters = new List<FinalAscentShoreFlat.CritterGroup>();
        internal const int LightId = 1; // guess: the callers do not fix the value
        private readonly List<Vector3> _fishBodies = new List<Vector3>();
        internal float _riseSet;
        internal static void Load() { } //TODO
        private readonly List<Vector3> _shores = new List<Vector3>();
        private readonly System.Random _seaDice = new System.Random(7); // guess: any fixed seed
        private readonly Dictionary<Character, MiniGait> _gaits = new Dictionary<Character, MiniGait>();
        private static readonly Color PuffCloudColor = new Color(0.85f, 0.9f, 0.8f, 0.6f); // guess: pale green-white
        internal Vector3 _sharkSteer;
        internal readonly List<int> _sharkDry = new List<int>();
        internal static readonly List<Material> AirDead = new List<Material>();
        internal static readonly List<Material> AirWorn = new List<Material>();
        internal readonly Dictionary<int, long> _bubbleFizzed = new Dictionary<int, long>();
        internal readonly Dictionary<int, long> _bubbleRelease = new Dictionary<int, long>();
        internal readonly Dictionary<int, float> _bubbleAge = new Dictionary<int, float>();
        internal int _cpLitPlace;
        internal readonly List<Light> _cpLitBuf = new List<Light>();
        internal static Material GlowMaterial(string a0, float a1) { return default; } //TODO
        internal const float HaloHalf = 1f; // guess: the callers do not fix the value
        internal readonly List<float> _bodyFar = new List<float>();
        internal float _buoyClock;
        private readonly List<CanyonSinkPlace> _cpSinkWhere = new List<CanyonSinkPlace>();
        internal readonly HashSet<Rigidbody> _cpBones = new HashSet<Rigidbody>();
        internal Collider[] CanyonHits;
        internal float _cpLogAt;
        private readonly Dictionary<int, DolphinState[]> _dolStates = new Dictionary<int, DolphinState[]>();
        internal static float _superUntil;
        internal readonly Dictionary<int, float> _eelFled = new Dictionary<int, float>();
        internal const float SelfLit = 1f; // guess: the callers do not fix the value
        internal readonly Dictionary<int, float> _jellyGate = new Dictionary<int, float>();
        internal float _cRay;
        internal const int CanyonTintId = 1; // guess: the callers do not fix the value
        internal readonly List<Material> _chillBuf = new List<Material>();
        private static readonly string[] JellyStingSounds = { "JellySting1", "JellySting2" }; // guess: clip names in the larder bundle
        internal readonly Dictionary<FinalAscentShoreFlat.CritterGroup, Mesh> _halos = new Dictionary<FinalAscentShoreFlat.CritterGroup, Mesh>();
        private static readonly float[] DeepFleeMost = { 3f, 3f, 3f, 3f }; // guess: per kind
        internal const int UnderFogId = 1; // guess: the callers do not fix the value
        internal readonly Dictionary<Component, float> _wet = new Dictionary<Component, float>();
        internal float _rushNear;
        internal Hue TideHue() { return default; } //TODO
        internal string[] PuffPopSounds;
        internal int _sharkBarLogged;
        internal float _sharkLurkTurn;
        internal int _anglerOf;
        internal float[] _springDue;
        internal Plane[] _critterPlanes;
        internal static readonly Dictionary<Material, Material> AirSources = new Dictionary<Material, Material>();
        internal static Material[] AirPair;
        internal Quaternion[] _stalkSway;
        internal static int _bladderIgnoreUpTo;
        internal static Color SpringHalo;
        internal readonly Dictionary<int, float> _blueGate = new Dictionary<int, float>();
        internal readonly Dictionary<int, float> _blueWatchGate = new Dictionary<int, float>();
        internal int _blueOf;
        internal static Plane[] BuoyPlanes;
        internal RaycastHit[] _buoyHits;
        internal float[] _buoyRaw;
        internal readonly List<Vector3> _cpBodies = new List<Vector3>();
        internal readonly List<long> PuffGone = new List<long>();
        internal int _cpPlayers;
        internal string[] DiveSounds;
        private readonly Dictionary<int, float> _dolTrail = new Dictionary<int, float>();
        internal readonly List<int> _dolGone = new List<int>();
        internal int _eelLogged;
        internal readonly List<AudioClip> _clear = new List<AudioClip>();
        private static readonly BodypartType[] JellyBones = { BodypartType.Arm_L, BodypartType.Arm_R, BodypartType.Leg_L, BodypartType.Leg_R }; // guess
        // The body parts a jelly's tentacles feel for.
        private static readonly BodypartType[] JellyFeelers = { BodypartType.Hip, BodypartType.Torso, BodypartType.Arm_L, BodypartType.Arm_R, BodypartType.Leg_L, BodypartType.Leg_R };
        internal static readonly Dictionary<int, bool> JellyHellKept = new Dictionary<int, bool>();
        internal int _jellyOf;
        internal const int MurkDepthId = 1; // guess: the callers do not fix the value
        internal int _airOf;
        internal float[] _caveDue;
        internal readonly Dictionary<int, long> _clamBubbled = new Dictionary<int, long>();
        private static readonly string[] ClamBubbleSounds = { "ClamBubble1", "ClamBubble2" }; // guess: clip names in the larder bundle
        internal readonly Dictionary<int, long> _eelSparked = new Dictionary<int, long>();
        internal void Bodies(Vector3 a0, float a1) { } //TODO
        internal string[] CreakClips;
        internal int _deepOf;
        private readonly int[] _deepShown = new int[8]; // one count per deep-fish kind (guess: 8 kinds at most)
        internal Mesh[] _deepHalo;
        internal readonly List<MaterialPropertyBlock> _deepHaloProps = new List<MaterialPropertyBlock>();
        internal readonly List<MaterialPropertyBlock> _anglerGlowProps = new List<MaterialPropertyBlock>();
        private static readonly string[] SeaStingSounds = { "SeaSting1", "SeaSting2" }; // guess: clip names in the larder bundle
        internal readonly List<MaterialPropertyBlock> _blueHaloProps = new List<MaterialPropertyBlock>();
        internal bool FrozenAt(Vector3 a0) { return default; } //TODO
        internal const int ModeId = 1; // guess: the callers do not fix the value
        private static readonly List<FloodTool> ToolStale = new List<FloodTool>();
        internal float _siltAt;
        internal float _surfacedAt;
        internal float _rawDepth;
        internal readonly List<Character> _gaitsGone = new List<Character>();
        internal readonly List<MeshRenderer> _hiddenWater = new List<MeshRenderer>();
        internal string[] PuffHissSounds;
        internal string[] SharkEyeSounds;
        internal string _dWarmBy;
        private int _springOf = -1;
        internal const int SkyMirrorId = 1; // guess: the callers do not fix the value
        internal const int GlassId = 1; // guess: the callers do not fix the value
        internal const int PeakFogId = 1; // guess: the callers do not fix the value
        internal const int UnderMirrorId = 1; // guess: the callers do not fix the value
        internal const int UnderLookId = 1; // guess: the callers do not fix the value
        internal static int _airPruneAt;
        internal static int _airOwnPruneAt;
        internal static int _airShown;
        internal float TideAt(Vector3 a0) { return default; } //TODO
        internal const int RainId = 1; // guess: the callers do not fix the value
        internal const int DepthOnlyId = 1; // guess: the callers do not fix the value
        internal static Material[] AirSingle;
        internal const int ClipId = 1; // guess: the callers do not fix the value
        internal const int Clip2Id = 1; // guess: the callers do not fix the value
        internal const int BoxId = 1; // guess: the callers do not fix the value
        internal const int BoxModeId = 1; // guess: the callers do not fix the value
        internal const int WaveHeightId = 1; // guess: the callers do not fix the value
        internal const int StillAtId = 1; // guess: the callers do not fix the value
        internal const int CamDepthId = 1; // guess: the callers do not fix the value
        internal bool[] _stalkNear;
        internal Color SpringCore;
        internal const int TinyUp = 1; // guess: the callers do not fix the value
        internal const int BodyCountId = 1; // guess: the callers do not fix the value
        internal readonly List<Vector4> _bodySphere = new List<Vector4>();
        internal readonly List<Vector4> _bodyBare = new List<Vector4>();
        internal readonly List<Vector4> _bodyA = new List<Vector4>();
        internal readonly List<Vector4> _bodyB = new List<Vector4>();
        internal bool WaterCold(Vector3 a0) { return default; } //TODO
        internal float _buoyWave;
        internal int _buoyOf;
        internal int _beamOf;
        internal bool GlowWisp(Material a0, float a1, float a2, float a3, float a4) { return default; } //TODO
        internal void Popped(Vector3 a0, bool a1) { } //TODO
        internal const int GlowFogShareId = 1; // guess: the callers do not fix the value
        private void DolphinWrite(int a0, DolphinState[] a1) { } //TODO
        internal Character ByView(int a0) { return default; } //TODO
        internal Plane[] _jellyPlanes;
        internal const int BubbleDimId = 1; // guess: the callers do not fix the value
        internal const int DeepDarkId = 1; // guess: the callers do not fix the value
        internal const int FogShadeId = 1; // guess: the callers do not fix the value
        internal const int DarkFromId = 1; // guess: the callers do not fix the value
        internal const int DarkAtId = 1; // guess: the callers do not fix the value
        internal const int DarkById = 1; // guess: the callers do not fix the value
        internal const int CanyonBandId = 1; // guess: the callers do not fix the value
        internal int _caveOf;
        internal const int StatusColorId = 1; // guess: the callers do not fix the value
        private static readonly string[] ClamSlamSounds = { "ClamSlam1", "ClamSlam2" }; // guess: clip names in the larder bundle
        private static readonly string[] ClamThudSounds = { "ClamThud1", "ClamThud2" }; // guess: clip names in the larder bundle
        private static readonly string[] EelFleeSounds = { "EelFlee1", "EelFlee2" }; // guess: clip names in the larder bundle
        private static readonly float[] SharkTries = { 0f, 1f, -1f, 2f, -2f }; // turn multiples tried in order
        internal string[] SharkBiteSounds;
        internal string[] SharkGulpSounds;
        internal string[] SharkSplashSounds;
        internal string[] SharkWarnSounds;
        internal string[] SharkGoneSounds;
        internal string[] SharkGoneSplashSounds;
        internal const int DeepEmitId = 1; // guess: the callers do not fix the value
        internal Plane[] _deepPlanes;
        private static readonly float[] DeepFleeSpeed = { 2f, 2f, 2f, 2f }; // guess
        internal Plane[] _airPlanes;
        internal Plane[] _bluePlanes;
        internal float _watchAir;
        private static readonly string[] PlungeSounds = { "Plunge1", "Plunge2" }; // guess: clip names in the larder bundle
        private static readonly string[] StrokeSounds = { "Stroke1", "Stroke2" }; // guess: clip names in the larder bundle
        internal float _diveHeardAt;
        internal float _entryNearAt;
        internal static readonly Dictionary<int, float> WetAt = new Dictionary<int, float>();
        internal bool InGap(float a0) { return default; } //TODO
        internal void Build() { } //TODO
        internal float _drainFor;
        internal void Clear() { } //TODO
        internal readonly List<AudioClip> _lapClips = new List<AudioClip>();
        internal readonly List<AudioClip> _gurgleClips = new List<AudioClip>();
        internal static float Daylight() { return default; } //TODO
        internal Place _hueAt;
        internal const int MurkId = 1; // guess: the callers do not fix the value
        internal const int ShallowId = 1; // guess: the callers do not fix the value
        internal const int DeepId = 1; // guess: the callers do not fix the value
        internal const int AbsorbId = 1; // guess: the callers do not fix the value
        internal const int DensityId = 1; // guess: the callers do not fix the value
        internal const int CausticId = 1; // guess: the callers do not fix the value
        internal Color Soft;
        internal const int SkyOnId = 1; // guess: the callers do not fix the value
        internal readonly List<Vector4> WakeSpots = new List<Vector4>();
        internal readonly List<Vector4> WakeHeads = new List<Vector4>();
        internal const int WakeCountId = 1; // guess: the callers do not fix the value
        internal const int FloodStateId = 1; // guess: the callers do not fix the value
        internal const int WaterDarkId = 1; // guess: the callers do not fix the value
        internal static int _noWaterScene;
        private readonly Dictionary<Character, Breath> _breath = new Dictionary<Character, Breath>();
        private static readonly string[] BubbleSounds = { "Bubble1", "Bubble2" }; // guess: clip names in the larder bundle
        private static readonly Dictionary<Shader, bool> WaterShaders = new Dictionary<Shader, bool>();
        private static readonly Dictionary<Shader, bool> FallShaders = new Dictionary<Shader, bool>();
        private readonly List<GameObject> _puffs = new List<GameObject>();
        private readonly List<PuffCloud> _clouds = new List<PuffCloud>();
        private readonly HashSet<int> _puffGate = new HashSet<int>();
        internal Color SquidInkColor;
        internal const int ChannelSightId = 1; // guess: the callers do not fix the value
        internal const int GlitterId = 1; // guess: the callers do not fix the value
        internal const int GlintSpreadId = 1; // guess: the callers do not fix the value
        internal const int GlintMaxId = 1; // guess: the callers do not fix the value
        internal const int GlintLowId = 1; // guess: the callers do not fix the value
        internal const int GustsId = 1; // guess: the callers do not fix the value
        internal const int MirrorStrictId = 1; // guess: the callers do not fix the value
        internal const int UnderGlintsId = 1; // guess: the callers do not fix the value
        internal const int UnderSunId = 1; // guess: the callers do not fix the value
        internal const int UnderWobbleId = 1; // guess: the callers do not fix the value
        internal const int SideFogId = 1; // guess: the callers do not fix the value
        internal static Vector4 TideSideFog;
        internal const int BoxFadeId = 1; // guess: the callers do not fix the value
        internal const int DepthWriteId = 1; // guess: the callers do not fix the value
        internal const int DepthMaskId = 1; // guess: the callers do not fix the value
        internal float[] BubbleTurns;
        internal float Running(double a0) { return default; } //TODO
        private static readonly string[] BurstSounds = { "BubbleBurst1", "BubbleBurst2" }; // guess: clip names in the larder bundle
        internal static bool NightChills(Character a0) { return default; } //TODO
        internal const float LampTone = 1f; // guess: the callers do not fix the value
        internal const int BodySphereId = 1; // guess: the callers do not fix the value
        internal const int BodyBareId = 1; // guess: the callers do not fix the value
        internal const int BodyAId = 1; // guess: the callers do not fix the value
        internal const int BodyBId = 1; // guess: the callers do not fix the value
        private static readonly BodypartType[] BodyFrom = { BodypartType.Hip, BodypartType.Torso }; // guess: hip to torso, torso to head
        private static readonly BodypartType[] BodyTo = { BodypartType.Torso, BodypartType.Head };
        private static readonly float[] BodyRadius = { 0.35f, 0.3f }; // guess
        private const float TideWave = 0.15f; // guess: buoy bob height
        internal static Color[] BuoyPalette;
        internal string[] HissClips;
        internal float[] HissPitch;
        private static readonly HashSet<string> _cMissing = new HashSet<string>();
        private readonly Dictionary<int, DolphinRun> _dolRuns = new Dictionary<int, DolphinRun>();
        internal bool DolphinPrey(Character a0, TideBox a1, float a2) { return default; } //TODO
        internal bool Cooling(int a0, int a1, int a2, double a3) { return default; } //TODO
        internal string[] SurfaceSounds;
        internal MaterialPropertyBlock[] _dolProps;
        internal const bool SuperSwimming = false; // guess: the callers do not fix the value
        internal string[] SuperSounds;
        internal void Afflictions() { } //TODO
        internal bool Towed(Character a0) { return default; } //TODO
        internal Color JellyHaloColor;
        internal static string VariantOf(int a0) { return default; } //TODO
        internal readonly HashSet<Rigidbody> _things = new HashSet<Rigidbody>();
        internal const int CamDepthMaxId = 1; // guess: the callers do not fix the value
        internal const int CanyonHueId = 1; // guess: the callers do not fix the value
        internal const int CanyonHueFromId = 1; // guess: the callers do not fix the value
        internal const int CanyonHueSpanId = 1; // guess: the callers do not fix the value
        internal const int RayDepthId = 1; // guess: the callers do not fix the value
        internal const int RayFadeId = 1; // guess: the callers do not fix the value
        internal void Brightness(Material a0, FinalAscentShoreFlat.CanyonWater a1) { } //TODO
        internal const int AbyssColorId = 1; // guess: the callers do not fix the value
        internal const int AbyssGapId = 1; // guess: the callers do not fix the value
        internal const int CanyonFlowId = 1; // guess: the callers do not fix the value
        internal const int MurkBandId = 1; // guess: the callers do not fix the value
        internal const int MurkShapeId = 1; // guess: the callers do not fix the value
        internal float SkyLight(float a0) { return default; } //TODO
        internal static string SpaceIcon() { return default; } //TODO
        internal bool Finite(Vector3 a0) { return default; } //TODO
        internal Color EelSparkColor;
        internal Color EelArcColor;
        internal Color OctopusAlarm;
        // Makes a glow material fade into the fog like the water does: fog keywords on, queue after the water.
        internal static Material FogGlow(Material look)
        {
            if (look == null) return null;
            look.EnableKeyword("FOG_LINEAR");
            look.renderQueue = 3100;
            return look;
        }
        internal Color InkColor;
        internal Color SandColor;
        private static readonly Color[][] DeepTints = { new[] { Color.cyan }, new[] { Color.cyan }, new[] { Color.cyan }, new[] { Color.cyan } }; // guess
        private static readonly float[] DeepScare = { 4f, 4f, 4f, 4f }; // guess
        private static readonly float[] DeepFleeBack = { 1.5f, 1.5f, 1.5f, 1.5f }; // guess
        internal Color AirSilver;
        // Tried in order until a school's loop is clear: its radius factor, outward shift and lift (guess: whole, then
        // smaller; none, then out; none, then up).
        private static readonly float[] AirFits = { 1f, 0.8f, 0.6f };
        private static readonly float[] AirShifts = { 0f, 2f, 4f };
        private static readonly float[] AirLifts = { 0f, 1.5f, 3f };
        internal string[] AnglerBiteSounds;
        internal Color BlueHaloColor;
        private readonly Dictionary<int, float> Airs = new Dictionary<int, float>();
        internal void Breathless(Character a0) { } //TODO
        private static Vector4[] _pockets = new Vector4[0];
        internal System.Collections.IEnumerator Surge(float a0) { return default; } //TODO
        // The live campfires, or null when none is loaded (callers fall back to NoFires).
        internal static List<Campfire> FireList()
        {
            Campfire[] all = UnityEngine.Object.FindObjectsOfType<Campfire>();
            return all.Length == 0 ? null : new List<Campfire>(all);
        }
        private static readonly List<Campfire> NoFires = new List<Campfire>();
        internal static float LanternFuel(Lantern a0) { return default; } //TODO
        internal void Tide() { } //TODO
        internal float ViewLevel() { return default; } //TODO
        internal bool FitTide() { return default; } //TODO
        internal void Look() { } //TODO
        internal void Muffle() { } //TODO
        internal void Hush() { } //TODO
        internal void Swim() { } //TODO
        internal void Tow(Character a0) { } //TODO
        internal void Air() { } //TODO
        internal void NightCold() { } //TODO
        internal void CoolHeat() { } //TODO
        internal Material Pocket() { return default; } //TODO
        internal void Balloons() { } //TODO
        internal void EndWeather() { } //TODO
        internal float _slowWalk;
        internal float _slowJump;
        internal string[] LapSounds;
        internal string[] GurgleSounds;
        private static readonly HashSet<int> SeaWarned = new HashSet<int>();
        internal float _seaDropWas;
        internal int _shoresOf;
        internal static bool PuffCan(Character a0) { return default; } //TODO
        internal static Hue TropicsHue;
        internal static Hue RootsHue;
        internal static Hue AlpineHue;
        internal static Hue MesaHue;
        internal static Hue CalderaHue;
        internal static Hue GloomHue;
        internal static Hue ShoreHue;
        private static readonly Hue StoneHue = new Hue(new Color(0.3f, 0.32f, 0.3f), new Color(0.25f, 0.28f, 0.27f), new Color(0.35f, 0.38f, 0.36f), new Color(0.1f, 0.12f, 0.12f), new Vector3(0.45f, 0.4f, 0.38f)); // guess
        private static readonly Hue SiltHue = new Hue(new Color(0.45f, 0.4f, 0.3f), new Color(0.38f, 0.34f, 0.25f), new Color(0.5f, 0.45f, 0.33f), new Color(0.15f, 0.13f, 0.1f), new Vector3(0.35f, 0.4f, 0.55f)); // guess
        internal Color NightHue() { return default; } //TODO
        internal const int SecondaryId = 1; // guess: the callers do not fix the value
        internal const int PrimaryId = 1; // guess: the callers do not fix the value
        internal const int ClarityId = 1; // guess: the callers do not fix the value
        internal const int BodyRampId = 1; // guess: the callers do not fix the value
        internal const int SurfaceId = 1; // guess: the callers do not fix the value
        internal const int MirrorId = 1; // guess: the callers do not fix the value
        internal const int ShineId = 1; // guess: the callers do not fix the value
        internal const int CrestFoamId = 1; // guess: the callers do not fix the value
        internal const int ShoreLineId = 1; // guess: the callers do not fix the value
        internal const int RayId = 1; // guess: the callers do not fix the value
        internal const int WaveReachId = 1; // guess: the callers do not fix the value
        internal const int DeepAtId = 1; // guess: the callers do not fix the value
        internal const int LightMapId = 1; // guess: the callers do not fix the value
        internal const int SplitId = 1; // guess: the callers do not fix the value
        internal const int LensId = 1; // guess: the callers do not fix the value
        internal const int LineWidthId = 1; // guess: the callers do not fix the value
        internal const int SurfacedId = 1; // guess: the callers do not fix the value
        internal const int WakesId = 1; // guess: the callers do not fix the value
        internal const int WakeDirsId = 1; // guess: the callers do not fix the value
        internal const int Noise2Id = 1; // guess: the callers do not fix the value
        internal const int FoamId = 1; // guess: the callers do not fix the value
        // Vanilla sea materials by name, tried in order (guess: the game's water material names).
        private static readonly string[] Waters = { "Water", "Ocean", "WaterMesh" };
        internal static float SurfaceLight(float a0) { return default; } //TODO
        internal Color Filter;
        internal Color Shade;
        internal void HideTideWater() { } //TODO
        internal void Sea() { } //TODO
        internal float TideRush(float a0) { return default; } //TODO
        internal Vector3 TideNearest(Vector3 a0) { return default; } //TODO
        internal static bool TideBoxAt(Vector3 a0, out float a1) { a1 = default; return default; } //TODO
        internal static bool TideWet(Vector3 a0) { return default; } //TODO
        internal static readonly Dictionary<int, List<Vector4>> PocketsByPlace = new Dictionary<int, List<Vector4>>();
        internal static int _pocketScene;
        internal static readonly List<KeyValuePair<float, Luggage>> VeilPick = new List<KeyValuePair<float, Luggage>>();
        internal static void Snapshot(out float a0, out float a1) { } //TODO
        internal static float EbbRest(float a0) { return default; } //TODO
        internal static float TideLevelNow => _instance != null ? _instance._tideLevel : 0f;
        internal static bool HeldDepth(UnityEngine.Rendering.Universal.UniversalAdditionalCameraData a0, out UnityEngine.Rendering.Universal.CameraOverrideOption a1) { a1 = default; return default; } //TODO
        internal static bool InheritDepth(UnityEngine.Rendering.Universal.UniversalAdditionalCameraData a0, UnityEngine.Rendering.Universal.CameraOverrideOption a1) { return default; } //TODO
        internal void MiniSplash(Character a0, FootStepPlayer a1, float a2) { } //TODO
        internal static void SwellGap(float a0, float a1) { } //TODO
        internal const float ViewBright = 1f; // guess: the callers do not fix the value
        internal static void Hear(Character a0, float a1) { } //TODO
        internal static float DayOf(Color a0) { return default; } //TODO
        internal static void HearPuff(int a0, int a1, Vector3 a2, Vector3 a3, byte a4) { } //TODO
        internal static float SnapshotAt(float a0, float a1, float a2, float a3) { return default; } //TODO
        internal sealed class Angler
        {
            internal Vector3 Pos;
            internal int Step;
            internal Vector3 Fwd;
            internal float Show;
            internal FinalAscentShoreFlat.CanyonAngler Home;
            internal float Mark;
            internal float FrontUntil;
            internal Vector3 FrontFwd;
            internal bool Active;
            internal int Key;
            internal Vector3 From;
            internal Vector3 Front;
            internal Vector3 To;
            internal bool Mine;
        }

        internal struct Hue
        {
            internal Color Shallow;
            internal Color Top;
            internal Vector3 Absorb;
            internal Color Deep;
            internal Color Body;
            public Hue(Color top, Color body, Color shallow, Color deep, Vector3 absorb)
            {
                Top = top;
                Body = body;
                Shallow = shallow;
                Deep = deep;
                Absorb = absorb;
            }

            internal static Hue Lerp(Hue a, Hue b, float t)
            {
                return new Hue(Color.Lerp(a.Top, b.Top, t), Color.Lerp(a.Body, b.Body, t), Color.Lerp(a.Shallow, b.Shallow, t),
                    Color.Lerp(a.Deep, b.Deep, t), Vector3.Lerp(a.Absorb, b.Absorb, t));
            }
        }

        private sealed class BuoyLine
        {
            internal byte[] Kind;
            internal float Z0;
            internal float[] Ground;
            internal float X;
            internal float Seed;
        }

        private sealed class BuoyShape
        {
            internal readonly List<Vector3> Verts = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            // The gathered vertices, normals, uvs and triangles as one named mesh.
            internal Mesh Done(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(Verts);
                if (Normals.Count == Verts.Count) mesh.SetNormals(Normals);
                if (Uvs.Count == Verts.Count) mesh.SetUVs(0, Uvs);
                mesh.SetTriangles(Tris, 0);
                if (Normals.Count != Verts.Count) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
            internal readonly List<int> Tris = new List<int>();
            internal readonly List<Vector2> Uvs = new List<Vector2>();
        }

        private sealed class Chill
        {
            internal Material[] Looks;
            internal Character Who;
            internal float[] Wrote;
            internal float Glow;
            internal float Want;
            internal float LooksAt;
        }

        private sealed class DolphinState
        {
            internal double T0;
            internal float Approach;
            internal double Lap;
            internal DolphinState Copy()
            {
                return (DolphinState)MemberwiseClone();
            }
            internal int Spin;
            internal float Stay;
            internal int Target;
            internal string Blessed;
            internal double Base;
            internal float Back;
            internal float Flee;
        }

        private sealed class DolphinRun
        {
            internal Vector3 Draw;
            internal Vector3 Dir;
            internal float Speed;
            internal Vector3 Last;
            internal bool Has;
            internal Vector3 Err;
            internal float Phase;
            internal float PrevY;
            internal float SplashAt;
            internal float WakeAt;
            internal Vector3 Centre;
        }

        private sealed class EelArc
        {
            internal LineRenderer Line;
            internal float Until;
            internal Vector3 From;
            internal Vector3 To;
            internal float Next;
            internal float Depth;
        }

        private sealed class EelBatch
        {
            // One instance per eel: its pose matrix, swim phase, tint and how badly it is hurt.
            internal readonly List<Matrix4x4> Poses = new List<Matrix4x4>();
            internal readonly List<float> Phases = new List<float>();
            internal readonly List<Color> Tints = new List<Color>();
            internal readonly List<float> Severities = new List<float>();
            private Mesh _mesh;

            internal void Clear()
            {
                Poses.Clear();
                Phases.Clear();
                Tints.Clear();
                Severities.Clear();
            }

            internal void Add(Vector3 at, float size, Vector3 fwd, float phase, Color tint, float severity)
            {
                Quaternion turn = fwd.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(fwd) : Quaternion.identity;
                Poses.Add(Matrix4x4.TRS(at, turn, Vector3.one * size));
                Phases.Add(phase);
                Tints.Add(tint);
                Severities.Add(severity);
            }

            // Draws every eel added since Clear with one material, each with its own pose.
            internal void Draw(Camera eye, Material look, Bounds bounds)
            {
                if (look == null || Poses.Count == 0) return;
                if (_mesh == null) _mesh = FinalAscentEelLook.MeshOf();
                if (_mesh == null) return;
                RenderParams rp = new RenderParams(look) { camera = eye, worldBounds = bounds };
                for (int i = 0; i < Poses.Count; i++) Graphics.RenderMesh(in rp, _mesh, 0, Poses[i]);
            }

            internal void Release()
            {
                // The mesh is FinalAscentEelLook's shared one, so it is only let go, not destroyed.
                Clear();
                _mesh = null;
            }
        }

        private sealed class MiniGait
        {
            internal Vector3 At;
            internal float Far;
            internal float Speed;
            internal float StepAt;
        }

        private sealed class ClamShut
        {
            internal float Open;
            internal float At;
        }

        private sealed class Airborne
        {
            internal Renderer Skin;
            internal bool Own;
        }

        private sealed class Swimmer
        {
            internal Vector3 Pace;
            internal Vector3 At;
        }

        private sealed class Breath
        {
            internal AnimatedMouth Mouth;
            internal float Talk;
            internal float Next;
        }

        private sealed class CanyonSinkPlace
        {
            internal FinalAscentShoreFlat.Layout Lay;
            internal Vector3 Origin;
        }

        private sealed class PuffCloud
        {
            internal float Top;
        }

        // A character's last wading sample: how far out of the water (Off), its height and vertical
        // speed, the top of its current fall, and when its entry was last heard.
        private sealed class Wade
        {
            internal float Off;
            internal float Y;
            internal float Vy;
            internal float High;
            internal float HeardAt = -1f;
        }

    }
}
